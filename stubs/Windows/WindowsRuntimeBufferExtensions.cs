// Stand-in for System.Runtime.WindowsRuntime's WindowsRuntimeBufferExtensions: byte array <-> IBuffer.
using Windows.Storage.Streams;

namespace System.Runtime.InteropServices.WindowsRuntime
{
    /// <summary>
    /// Turns byte arrays into buffers and back; AsBuffer copies the array here, unlike the
    /// library's, whose buffer shares it.
    /// </summary>
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }
            return new ByteBuffer(source);
        }

        public static byte[] ToArray(this IBuffer source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }
            return (byte[])((ByteBuffer)source).Bytes.Clone();
        }
    }
}
