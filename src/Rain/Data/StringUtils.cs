using System.Collections.Generic;
using System.Text;

namespace Rain.Data
{
    public static class StringUtils
    {
        /// <summary>
        /// Each item followed by the separator ("a、b、"), so a caller can replace the last one.
        /// </summary>
        public static StringBuilder ToString(List<string> items, char separator)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string item in items)
                sb.Append(item).Append(separator);
            return sb;
        }
    }
}
