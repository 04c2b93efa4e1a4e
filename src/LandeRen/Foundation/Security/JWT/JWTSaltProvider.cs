/*
 * Builds salts by XOR-ing a caller's context with an 8-byte PRNG buffer that subclasses fill in
 * their constructors.
 */
using System.Linq;

namespace LandeRen.Foundation.Security.JWT
{
    public abstract class JWTSaltProvider
    {
        protected byte[] PRNG = new byte[8];

        public byte[] GetSalt(byte[] context, int size)
        {
            byte[] salt = new byte[size];
            for (int i = 0; i < size; i++)
            {
                // Both arrays repeat cyclically: with size 10 and a 4-byte context, salt[9] =
                // context[1] ^ PRNG[1]. An empty context throws DivideByZeroException when size >
                // 0.
                salt[i] = (byte)(context[i % context.Length] ^ PRNG[i % PRNG.Length]);
            }
            return salt;
        }
    }

    public class SaltProvider : JWTSaltProvider
    {
        public SaltProvider()
        {
            try
            {
                // The static field is read through reflection and must box a long. Its bytes go
                // into PRNG most significant first on either endianness, and any failure leaves
                // PRNG unchanged.
                long salt = (long)System.Type.GetType("LandeRen.Foundation.Security.Salts.HostingProviderSalt, fnd-security-salts", true).GetField("SerialVersionUID").GetValue(null);
                if (System.BitConverter.IsLittleEndian)
                {
                    System.Array.Copy(System.BitConverter.GetBytes(salt).Reverse().ToArray(), PRNG, 8);
                }
                else
                {
                    System.Array.Copy(System.BitConverter.GetBytes(salt), PRNG, 8);
                }
            }
            catch (System.Exception)
            {
            }
        }
    }

    public class NullSaltProvider : JWTSaltProvider
    {
        public NullSaltProvider()
        {
        }
    }
}
