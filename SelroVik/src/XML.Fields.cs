/*
 * Fields for the XML partial class: each instance has its own document and text builder, while the
 * configuration document, path and flag are shared statically.
 */
using System.Xml;
using System.Xml.Linq;
using System.Text;

using FenvoVik;
using Plant;

namespace SelroVik
{
    public partial class XML
    {
        public System.Xml.Linq.XDocument XDoc = new XDocument();
        public StringBuilder strbuilder = new StringBuilder();
        public static XDocument XDocConf = new XDocument();
        /// <summary>
        /// Verbatim literal keeps the backslashes as path separators.
        /// </summary>
        internal static string pathConfXmlFile = @"\FlashDisk\ModuloConf.xml";
        static bool XDocConfisenabled = false;
    }
}
