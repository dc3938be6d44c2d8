/*
 * Event-argument types for the AES key, encrypt and decrypt responses; the encrypt and decrypt
 * ones hold the returned byte array in a read-only field.
 */
using System;

namespace Bluegiga.BLE.Responses.System {
    public class AesSetkeyEventArgs : EventArgs {
        public AesSetkeyEventArgs() {}
    }

    public class AesEncryptEventArgs : EventArgs {
        public readonly byte[] data;

        public AesEncryptEventArgs(byte[] data) { this.data = data; }
    }

    public class AesDecryptEventArgs : EventArgs {
        public readonly byte[] data;

        public AesDecryptEventArgs(byte[] data) { this.data = data; }
    }
}
