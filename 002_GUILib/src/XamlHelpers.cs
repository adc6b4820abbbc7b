/*
 * Copies WPF objects and flow documents by writing them to XAML and parsing the text back, so the
 * result is a new object tree built from the serialized form.
 */
using System.IO;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Xml;

namespace GUILib
{
    public static class XamlHelpers
    {
        public static FlowDocument CopyFlowDocument(FlowDocument DocumentToCopy)
        {
            MemoryStream stream = new MemoryStream();
            XamlWriter.Save(DocumentToCopy, stream);

            // XamlWriter.Save leaves the stream at its end; without rewinding, the reader would
            // find nothing to read.
            stream.Seek(0, SeekOrigin.Begin);
            //Add this so it doesn't error when parsing the \0 characters 
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.CheckCharacters = false;
            XmlReader reader = XmlReader.Create(stream, settings);

            // The as cast yields null when the parsed root is not a FlowDocument.
            FlowDocument doc = XamlReader.Load(reader) as FlowDocument;

            return doc;
        }
        public static object CopyObject(object ObjectToCopy)
        {
            MemoryStream stream = new MemoryStream();
            XamlWriter.Save(ObjectToCopy, stream);

            stream.Seek(0, SeekOrigin.Begin);
            //Add this so it doesn't error when parsing the \0 characters 
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.CheckCharacters = false;
            XmlReader reader = XmlReader.Create(stream, settings);

            object newObj = XamlReader.Load(reader);

            return newObj;
        }

        public static FlowDocument FlowDocumentFromString(string DocumentXaml)
        {
            StringReader sr = new StringReader(DocumentXaml);
            //Add this so it doesn't error when parsing the \0 characters 
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.CheckCharacters = false;

            XmlReader xr = XmlReader.Create(sr, settings);
            // The direct cast throws if the XAML root is not a FlowDocument, unlike
            // CopyFlowDocument, which returns null.
            FlowDocument doc = (FlowDocument)XamlReader.Load(xr);
            return doc;
        }
    }
}
