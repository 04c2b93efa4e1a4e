using System;
using System.Collections.Generic;

namespace Jose
{
    /// <summary>
    /// Represents how to generate and wrap encryption keys
    /// </summary>
    public interface IKeyManagement
    {
        /// <summary>
        /// Get a new CEK. Using the header to put metadata about the key management in and return an encrypted key.
        /// </summary>
        /// <param name="cekSizeBits">cekSizeBits</param>
        /// <param name="key">Representation of the key for wrapping content encryption key</param>
        /// <param name="header">JWT header</param>
        /// <returns>Byte array with the <code>[0]</code> containing wrapped key and <code>[1]</code> containing the init vector (iv), which is optional.</returns>
        /// <seealso cref="Unwrap(System.Byte[],Object, int, System.Collections.Generic.IDictionary{string, object})"/>
        byte[][] WrapNewKey(int cekSizeBits, object key, IDictionary<string, object> header);

        /// <summary>
        /// Unwrap the encrypted CEK using the header.
        /// </summary>
        /// <param name="key">Representation of the key to unwrap the content encryption key with</param>
        /// <param name="encryptedCek">Wrapped content encryption key</param>
        /// <param name="cekSizeBits">cekSizeBits</param>
        /// <param name="header">JWT header</param>
        /// <returns>Unwrapped key</returns>
        /// <seealso cref="WrapNewKey(System.Int32,Object,System.Collections.Generic.IDictionary{string, object})"/>
        byte[] Unwrap(byte[] encryptedCek, object key, int cekSizeBits, IDictionary<string, object> header);
    }
}
