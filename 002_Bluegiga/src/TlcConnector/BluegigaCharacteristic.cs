/*
 * Holds a characteristic's UUID and handle and passes received values to subscribers of
 * CharacteristicValueUpdated through FireValueUpdated; with no subscriber the call does nothing.
 */
namespace TlcConnector
{
    public class BluegigaCharacteristic
    {
        public delegate void CharacteristicValueUpdatedHandler(object sender, byte[] value);
        public event CharacteristicValueUpdatedHandler CharacteristicValueUpdated;

        public BluegigaCharacteristic(string uuid, ushort handle)
        {
            Uuid = uuid;
            Handle = handle;
        }

        public string Uuid { get; }

        public ushort Handle { get; }

        public void FireValueUpdated(byte[] data)
        {
            CharacteristicValueUpdated?.Invoke(this, data);
        }
    }
}
