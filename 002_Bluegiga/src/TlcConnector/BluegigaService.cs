/*
 * Holds a service's UUID together with the start and stop handles that bound its characteristics,
 * all fixed at construction.
 */
namespace TlcConnector
{
    public class BluegigaService
    {
        public BluegigaService(string uuid, ushort characteristicStart, ushort characteristicStop)
        {
            Uuid = uuid;
            CharacteristicStart = characteristicStart;
            CharacteristicStop = characteristicStop;
        }

        public string Uuid { get; }

        public ushort CharacteristicStart { get; }

        public ushort CharacteristicStop { get; }
    }
}
