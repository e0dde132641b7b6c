using System.Text;

namespace SampleServiceNamespace
{
    public class PortableHash
    {
        public static string GetHash(string value) => GetHash(new[] { value });

        /// <summary>
        /// Prefixes "dm" to the lowercased concatenation, so {"Customers"} gives "dmcustomers". A
        /// null element throws NullReferenceException.
        /// </summary>
        public static string GetHash(string[] inputArr)
        {
            //dm is data match, to assure always a word as hash, easier to produce javascript hash from table name
            var sb = new StringBuilder("dm");

            for (int i = 0; i < inputArr.Length; ++i)
            {
                sb.Append(inputArr[i].ToLower());
            }

            return sb.ToString();
        }
    }
}
