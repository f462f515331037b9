using System.Text;
using System.Xml;
using System.Text.RegularExpressions;

namespace BraleTro {
    /// <summary>
    /// This class contains extensions methods to base types
    /// These extension can be called on any instance of the specific type
    /// e.g. if you want to use an extension for the string type, use the xFormat method as if it was a member of the string object directly
    /// </summary>
    public static class SysExtensions
    {
        public static string xFormat(this string str, params string[] args)
        {
            return string.Format(str, args);
        }

        public static bool xIsNotEmpty(this string s)
        {
            return s.Length > 0;
        }

        public static bool xIsMatch(this string s, string rgx)
        {
            var r = new Regex(rgx);

            return r.IsMatch(s);
        }

        public static bool xIsUrlPatternMatch(this string s, string rgx)
        {
            if (s.Length == 0)
                return false;

            var r = new Regex(rgx);

            return r.IsMatch(s);
        }
        public static byte[] xToBytes(this string str)
        {
            return Encoding.UTF8.GetBytes(str);
        }

        public static string xAttrUrlRgx(this XmlNode xn)
        {
            if (xn.Attributes == null)
                return string.Empty;

            return xn.Attributes["urlrgx"].Value;
        }

        public static string xAttrAct(this XmlNode xn)
        {
            if (xn.Attributes == null)
                return string.Empty;

            return xn.Attributes["act"].Value;
        }
    }
}
