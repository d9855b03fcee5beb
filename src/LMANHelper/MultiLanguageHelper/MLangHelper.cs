/*
 * Looks up UI text in a Translations.xml resource embedded in this assembly, shaped as root, then
 * one element per key, then tr and en children, and picks the child from
 * Configurations.con.Language. The document is loaded on the first lookup and kept in static
 * fields. Failures are logged through Helper.LogIt.
 */
using System;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using System.Globalization;
using System.Reflection;

namespace LMANHelper.MultiLanguageHelper
{
    public static class MLangHelper
    {
        /// <summary>
        /// The installed OS UI culture, fixed when the type loads. GetLang reports this culture,
        /// not the configured language.
        /// </summary>
        private static CultureInfo ci = CultureInfo.InstalledUICulture;
        private static Assembly assembly = Assembly.GetExecutingAssembly();

        private static XmlDocument doc;
        private static XPathNavigator navigator;


        public static string GetLang()
        {

            return ci.TwoLetterISOLanguageName;
        }

        private static void LoadXML()
        {
            try
            {
                // doc is assigned before Load, so a failed load leaves an empty document that is
                // never reloaded, and every later lookup returns null.
                doc = new XmlDocument();
                doc.Load(assembly.GetManifestResourceStream(@"LMANHelper.MultiLanguageHelper.Translations.xml"));



            }
            catch (Exception ex)
            {
                Helper.LogIt(ex.ToString());
            }



        }

        /// <summary>
        /// Characters outside ASCII become '?', so "ş" becomes "?". str must not be null.
        /// </summary>
        public static string ConvertToAnsiString(string str)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(str);
            string text = Encoding.ASCII.GetString(Encoding.Convert(Encoding.UTF8, Encoding.ASCII, bytes));

            return text;
        }

        /// <summary>
        /// Returns the en text for any language other than tr, and null for an unknown key. If a
        /// language node is missing, MoveToChild fails without throwing and the navigator stays
        /// put, so the text of the key's node is returned.
        /// </summary>
        public static string GetTranslate(string str)
        {

            try
            {
                if (doc == null)
                    LoadXML();

                // A new navigator starts at the document node on each call, so earlier moves do
                // not carry over.
                navigator = doc.CreateNavigator();

                if (Configurations.con.Language == "tr")
                {

                    navigator.MoveToChild("root", "");
                    if (!navigator.MoveToChild(str, "")) return null;
                    navigator.MoveToChild("tr", "");

                    return navigator.Value;

                }
                else if (Configurations.con.Language == "en")
                {
                    navigator.MoveToChild("root", "");
                    if (!navigator.MoveToChild(str, "")) return null;
                    navigator.MoveToChild("en", "");

                    return navigator.Value;

                }
                else
                {
                    navigator.MoveToChild("root", "");
                    if (!navigator.MoveToChild(str, "")) return null;
                    navigator.MoveToChild("en", "");

                    return navigator.Value;

                }
            }
            catch (Exception ex)
            {

                Helper.LogIt(ex.ToString());
                return null;
            }

        }

    }
}
