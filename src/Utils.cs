/*
 * Formats bytes as lowercase two-digit hex with a space after each and a newline after every
 * sixteenth, so 17 bytes give two lines.
 */
namespace Subspace.Net2
{
    public sealed class Utils
    {
        private Utils() { }

        public static string ByteToHex(byte[] buffer)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            for (int i = 0; i < buffer.Length; i++)
            {
                sb.Append(buffer[i].ToString("x2") + " ");
                if ((i + 1) % 16 == 0)
                    sb.Append("\n");
            }

            return sb.ToString();
        }
    }
}
