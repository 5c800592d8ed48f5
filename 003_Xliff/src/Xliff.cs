/*
 * Holds XLIFF 1.2 trans-units in memory as id-to-[source, target] pairs, reads them from and
 * writes them to files, and exposes them to COM through IXliff. Load clears the state and
 * schema-checks the document against embedded XSD resources via Validate. It then reads the file
 * element's languages and study name and fills both dictionaries. When unit targets carry more
 * than one language, the user picks one and units of other languages are dropped. Save rebuilds a
 * whole document from the current properties and units. Load and Save report errors in a message
 * box instead of throwing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using System.Reflection;
using System.Linq.Expressions;

namespace Xliff
{
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("CBC01F01-5205-11D1-A694-444553540000"), ComVisible(true)]
    [ComDefaultInterface(typeof(IXliff))]
    public class Xliff : IXliff
    {
        /// <summary>
        /// Maps each trans-unit id to a two-element array: index 0 holds the source text and index
        /// 1 the target text.
        /// </summary>
        Dictionary<string, string[]> m_transUnits;
        /// <summary>
        /// Maps each id read by Load to the language of its target and is used only to filter units
        /// after the language choice; AddTransUnit adds nothing here.
        /// </summary>
        Dictionary<string, string> m_transUnitLngs;

        public string SourceLanguage { get; set; }
        public string TargetLanguage { get; set; }
        public String StudyName { get; set; }

        /// <summary>
        /// Copies the keys into a new array in dictionary enumeration order, the same order Save
        /// writes units in.
        /// </summary>
        public string[] UIDs { get { return this.m_transUnits.Keys.ToArray(); } }

        public Xliff()
        {
            this.m_transUnits = new Dictionary<string, string[]>();
            this.m_transUnitLngs = new Dictionary<string, string>();
            this.SourceLanguage = "";
            this.TargetLanguage = "";
            this.StudyName = "";
        }

        public void AddTransUnit(string strTransId, string value)
        {
            // The target starts empty; Add throws on a duplicate id, and nothing here catches it.
            this.m_transUnits.Add(strTransId, new string[] { value, "" });
        }

        public bool TransUnitExists(string strTransId)
        {
            return this.m_transUnits.ContainsKey(strTransId);
        }

        public string[] GetTransUnit(string strTransId)
        {
            // Throws KeyNotFoundException for an unknown id; TransUnitExists can be called first
            // to avoid it.
            return m_transUnits[strTransId];
        }

        public bool Load(string fileName)
        {
            // Collects each distinct target language seen; more than one triggers the language
            // dialog after parsing.
            HashSet<string> langCandidates = new HashSet<string>();
            StreamReader readStream = null;

            try
            {
                FileInfo file = new FileInfo(fileName);

                // Cleared before the existence check, so a failed load keeps no units from an
                // earlier load.
                m_transUnits.Clear();
                m_transUnitLngs.Clear();

                if (!file.Exists)
                {
                    throw new FileNotFoundException(fileName + " does not exist.");
                }

                readStream = new StreamReader(file.OpenRead(), Encoding.UTF8);
                
                XDocument xliff = XDocument.Load(readStream);
                // The reader is closed as soon as the tree is built; setting it to null keeps the
                // finally block from closing it again.
                readStream.Close();
                readStream = null;

                // Any non-empty text from Validate is a schema or read error and aborts the load.
                string result = this.Validate(xliff);
                
                if (result.Length > 0)
                {
                    throw new Exception(result);
                }

                XElement fileElement = xliff.Root.Elements().Where((XElement el) => { return el.Name.LocalName == "file"; }).FirstOrDefault();

                if (fileElement == null)
                {
                    throw new Exception("Missing required file element in xliff document.");
                }

                // A missing source-language or original attribute causes a NullReferenceException,
                // which the catch turns into a false result.
                SourceLanguage = fileElement.Attribute("source-language").Value;

                if (fileElement.Attribute("target-language") != null)
                {
                    // Targetlanguage is optional, but preferred for the main language of content
                    TargetLanguage = fileElement.Attribute("target-language").Value;
                    langCandidates.Add(TargetLanguage);
                }

                StudyName = fileElement.Attribute("original").Value;
                // The original attribute is expected to contain ".brasatec"; that extension is cut
                // out at its first occurrence, and Save appends it again.
                StudyName = StudyName.Remove(StudyName.IndexOf(".brasatec"), ".brasatec".Length);

                // First throws when there is no body element, which also ends in false.
                XElement body = fileElement.Elements().First(x => x.Name.LocalName == "body");

                IEnumerable<XElement> transUnits = body.Elements().Where((XElement el) => { return el.Name.LocalName == "trans-unit"; });

                foreach (XElement transUnit in transUnits)
                {
                    // Source and target are taken by position, as first and second child, not by
                    // element name; a unit with no child elements throws here.
                    XElement sourceEl = transUnit.Elements().ElementAt(0);

                    XElement targetEl = transUnit.Elements().ElementAtOrDefault(1);

                    // A unit without a second child gets an empty target so the value and xml:lang
                    // lookups below still work.
                    if (targetEl == null)
                    {
                        targetEl = new XElement("target", "");
                    }
                    
                    XAttribute attrId = transUnit.Attribute("id");
                    
                    // XML parsing turns line breaks into \n, so the replace yields \r\n, e.g.
                    // "a\nb" becomes "a\r\nb"; a repeated id makes Add throw and the load returns
                    // false.
                    m_transUnits.Add(attrId.Value, new string[] { sourceEl.Value.Trim().Replace("\n", "\r\n"), targetEl.Value.Trim().Replace("\n", "\r\n") });

                    XAttribute attrLang = targetEl.Attribute(XNamespace.Xml + "lang");
                    // A target without xml:lang, or tagged with the file's target language, is
                    // filed under TargetLanguage; e.g. with target-language "de" and a unit tagged
                    // "fr", the candidates become {de, fr}.
                    if (attrLang != null && attrLang.Value != TargetLanguage) {
                        langCandidates.Add(attrLang.Value);
                        m_transUnitLngs.Add(attrId.Value, attrLang.Value);
                    }
                    else {
                        m_transUnitLngs.Add(attrId.Value, TargetLanguage);
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure above ends here: the message is shown, and units added before the
                // error stay in the dictionaries.
                MessageBox.Show(ex.Message, "", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }
            finally {
                if (readStream != null)
                {
                    readStream.Close();
                }
            }

            // Runs only after a successful parse; in the example, choosing "de" removes every unit
            // filed under "fr", while Cancel returns false with all units kept.
            if (langCandidates.Count>1) {
                dlgLanguage dlgLang = new dlgLanguage(fileName);
                string[] languages = langCandidates.ToArray();
                Array.Sort(languages);
                dlgLang.Languages = languages;
                if (dlgLang.ShowDialog()==DialogResult.OK) {
                    TargetLanguage = dlgLang.SelectedLanguage;
                    // remove trans-units with other language than target language
                    IEnumerable<string> lngDel = from lng in this.m_transUnitLngs where lng.Value != TargetLanguage select lng.Key;
                    // The query enumerates m_transUnitLngs, so removing entries from m_transUnits
                    // inside the loop leaves the enumeration undisturbed.
                    foreach (string del in lngDel) {
                        m_transUnits.Remove(del);
                    }
                }
                else {
                    return false;
                }
            } 
            
            return true;
        }

        public void Save(string fileName)
        {
            XmlTextWriter textWriter = null;

            try
            {
                FileInfo tgtFile = new FileInfo(fileName);

                // Deleted first because OpenWrite does not truncate, so a shorter document written
                // over an existing file would leave old bytes at its end.
                if (tgtFile.Exists)
                {
                    tgtFile.Delete();
                }

                textWriter = new XmlTextWriter(tgtFile.OpenWrite(), Encoding.UTF8);
                XNamespace ns = "http://www.w3.org/2001/XMLSchema-instance";
                // The elements are in the XLIFF namespace that the xmlns attribute declares.
                XNamespace xl = "urn:oasis:names:tc:xliff:document:1.2";

                // Every unit is written with approved set to "no", and target-language is written
                // even when empty; units follow dictionary order and texts are trimmed.
                XElement xliff = new XElement(xl + "xliff",
                    new XAttribute("version", "1.2"),
                    new XAttribute("xmlns", "urn:oasis:names:tc:xliff:document:1.2"),
                    new XAttribute(XNamespace.Xmlns + "xsi", ns),
                    new XAttribute(ns + "schemaLocation", "urn:oasis:names:tc:xliff:document:1.2 xliff-core-1.2-transitional.xsd"),
                    new XElement(xl + "file",
                        new XAttribute("datatype", "html"),
                        new XAttribute("original", StudyName + ".brasatec"),
                        new XAttribute("source-language", SourceLanguage),
                        new XAttribute("target-language", TargetLanguage),
                        new XElement(xl + "body",
                        from item in m_transUnits
                        select new XElement(xl + "trans-unit",
                            new XAttribute("id", item.Key),
                            new XAttribute("approved", "no"),
                        new XElement(xl + "source", item.Value[0].Trim()),
                            new XElement(xl + "target", item.Value[1].Trim())
                        )
                        )
                        )
                    );

                // The declaration is written by hand because WriteTo on an element emits no XML
                // declaration.
                textWriter.WriteRaw("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                xliff.WriteTo(textWriter);
                textWriter.Close();
            }
            catch (Exception ex)
            {
                // Failures are only shown to the user; Save itself returns normally.
                MessageBox.Show(String.Format("{0}. {1}", ex.Source, ex.Message), "", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            finally {
                if (textWriter != null)
                {
                    textWriter.Close();
                }
            }
        }

        public string GetSourceLanguage()
        {
            return this.SourceLanguage;
        }

        public void SetSourceLanguage(string strLanguage)
        {
            this.SourceLanguage = strLanguage;
        }

        public string GetTargetLanguage()
        {
            return this.TargetLanguage;
        }

        public void SetTargetLanguage(string strLanguage)
        {
            this.TargetLanguage = strLanguage;
        }

        public string GetStudyName()
        {
            return this.StudyName;
        }

        public void SetStudyName(string strStudyName)
        {
            this.StudyName = strStudyName;
        }

        public string[] GetTransUnitIds()
        {
            return this.UIDs;
        }

        /// <summary>
        /// Returns an empty string when the document is valid; otherwise it concatenates messages
        /// from reading the schemas, from validating the document, or from any exception.
        /// </summary>
        string Validate(XDocument xliff)
        {
            StringBuilder sb = new StringBuilder();

            Assembly assembly = Assembly.GetExecutingAssembly();

            try
            {
                XmlSchemaSet schemaSet = new XmlSchemaSet();

                // Every embedded resource whose name ends in .xsd goes into one schema set, so the
                // document is checked against all of them together.
                var resources = assembly.GetManifestResourceNames().Where(x => x.EndsWith(".xsd"));
                
                foreach (string resource in resources)
                {
                    Stream stream = assembly.GetManifestResourceStream(resource);
                    void handler(object s, ValidationEventArgs args)
                    {
                        sb.Append(args.Message);
                    }
                    XmlSchema schema = XmlSchema.Read(stream, new ValidationEventHandler(handler));
                    stream.Close();
                    schemaSet.Add(schema);
                }

                XDocument xdoc = xliff ;
                XmlSchemaSet schemas = schemaSet;
                // Passing a handler makes validation report each error to it instead of throwing
                // at the first, so all messages are collected.
                global::System.Xml.Schema.Extensions.Validate(xdoc, schemas, (object s, ValidationEventArgs args) => {
                    sb.Append(args.Message);
                });
            }
            catch (Exception ex)
            {
                sb.AppendFormat("{0}\n\n{1}", ex.Source, ex.Message);
            }

            return sb.ToString();
        }
    }
}
