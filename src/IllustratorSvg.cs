/*
 * Does two narrow cleanups of SVG files that carry a specific generator comment, and each acts
 * only when every expected detail matches exactly. ExpandKnownNamespaces works on the raw text
 * before XML parsing. It removes an SVG 1.1 DOCTYPE whose internal subset declares only known
 * namespace entities, and it substitutes those entity references. It returns null on any
 * deviation, leaving the caller to use the file unchanged. RemoveKnownExportHelpers works on a
 * parsed document: it strips one fixed loader script with its onload attribute, then removes
 * matching foreignObject/pgf helper pairs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace SvgPdf {
    internal static class IllustratorSvg {
        /// <summary>
        /// These namespace URIs are compared as exact strings against the parsed nodes.
        /// </summary>
        private const string Svg = "http://www.w3.org/2000/svg";
        private const string Adobe = "http://ns.adobe.com/AdobeIllustrator/10.0/";
        private const string Xlink = "http://www.w3.org/1999/xlink";
        /// <summary>
        /// This is an allow-list: an entity is accepted only if its name is here and its declared
        /// value is identical.
        /// </summary>
        private static readonly Dictionary<string, string> Namespaces = new Dictionary<string, string> {
            { "ns_extend", "http://ns.adobe.com/Extensibility/1.0/" },
            { "ns_ai", "http://ns.adobe.com/AdobeIllustrator/10.0/" },
            { "ns_graphs", "http://ns.adobe.com/Graphs/1.0/" },
            { "ns_vars", "http://ns.adobe.com/Variables/1.0/" },
            { "ns_imrep", "http://ns.adobe.com/ImageReplacement/1.0/" },
            { "ns_sfw", "http://ns.adobe.com/SaveForWeb/1.0/" },
            { "ns_custom", "http://ns.adobe.com/GenericCustomNamespace/1.0/" },
            { "ns_adobe_xpath", "http://ns.adobe.com/XPath/1.0/" }
        };

        public static string ExpandKnownNamespaces(string path) {
            string markup = File.ReadAllText(path);
            // The generator comment may appear anywhere in the text.
            if (!Regex.IsMatch(markup, "<!--\\s*Generator:\\s*Adobe Illustrator[^>]*-->")) return null;
            // The lazy group ends at the first "]" that is followed by ">", so it captures only
            // the internal subset.
            Match doctype = Regex.Match(markup,
                "<!DOCTYPE\\s+svg\\s+PUBLIC\\s+\"-//W3C//DTD SVG 1\\.1//EN\"\\s+\"http://www\\.w3\\.org/Graphics/SVG/1\\.1/DTD/svg11\\.dtd\"\\s*\\[" +
                "(?<entities>[\\s\\S]*?)\\]\\s*>");
            if (!doctype.Success) return null;
            string entities = doctype.Groups["entities"].Value;
            var matches = Regex.Matches(entities, "<!ENTITY\\s+(\\w+)\\s+\"([^\"]+)\"\\s*>");
            // The file is rejected when the subset has no declarations, or when anything other
            // than these declarations and whitespace is left, such as a comment or another
            // declaration type.
            if (matches.Count == 0 || !string.IsNullOrWhiteSpace(Regex.Replace(entities,
                    "<!ENTITY\\s+(\\w+)\\s+\"([^\"]+)\"\\s*>", ""))) return null;
            // A name declared twice makes seen.Add fail, and the whole expansion is abandoned.
            var seen = new HashSet<string>();
            foreach (Match match in matches) {
                string name = match.Groups[1].Value;
                string expected;
                if (!seen.Add(name) || !Namespaces.TryGetValue(name, out expected) || expected != match.Groups[2].Value) return null;
            }
            // The DOCTYPE is removed first, using the index from the unchanged text, so the
            // declarations are not rewritten. Each "&ns_ai;" then becomes its URI as plain text,
            // wherever it occurs in the markup.
            markup = markup.Remove(doctype.Index, doctype.Length);
            foreach (Match match in matches)
                markup = markup.Replace("&" + match.Groups[1].Value + ";", match.Groups[2].Value);
            return markup;
        }

        public static void RemoveKnownExportHelpers(XmlDocument document) {
            // Only comments that are direct children of the document are checked, not comments
            // inside the root.
            if (!document.ChildNodes.OfType<XmlComment>()
                    .Any(comment => Regex.IsMatch(comment.Value, "^\\s*Generator:\\s*Adobe Illustrator\\b"))) return;
            XmlElement root = document.DocumentElement;
            if (root == null || root.LocalName != "svg" || root.NamespaceURI != Svg) return;
            XmlNodeList scripts = document.GetElementsByTagName("script", Svg);
            // There must be exactly one SVG script element in the whole document.
            if (scripts.Count != 1) return;
            XmlElement script = (XmlElement)scripts[0];
            // The script must be a direct child of the root with only a type attribute, and its
            // body with all whitespace removed must equal the fixed function. onload must read
            // RunScript(evt) after trimming whitespace and trailing semicolons. Any mismatch
            // returns with nothing removed.
            if (script.ParentNode != root || script.Attributes.Count != 1
                || script.GetAttribute("type") != "text/ecmascript"
                || Regex.Replace(script.InnerText, "\\s+", "") !=
                    "functionRunScript(LoadEvent){SVGDoc=LoadEvent.target.ownerDocument;try{top.applyScript(SVGDoc);}catch(e){}}"
                || root.GetAttribute("onload").Trim().TrimEnd(';') != "RunScript(evt)") return;

            root.RemoveChild(script);
            root.RemoveAttribute("onload");
            // The live node list is copied with ToArray, because removing nodes would otherwise
            // change it during the loop. A failed check skips only that one helper.
            foreach (XmlElement helper in document.GetElementsByTagName("foreignObject", Svg).Cast<XmlElement>().ToArray()) {
                var parent = helper.ParentNode as XmlElement;
                XmlElement[] children = helper.ChildNodes.OfType<XmlElement>().ToArray();
                if (parent == null || parent.NamespaceURI != Svg || parent.LocalName != "switch"
                    || helper.Attributes.Count != 5 || helper.GetAttribute("requiredExtensions") != Adobe
                    || helper.GetAttribute("x") != "0" || helper.GetAttribute("y") != "0"
                    || helper.GetAttribute("width") != "1" || helper.GetAttribute("height") != "1"
                    || children.Length != 1) continue;
                // The helper's single child must be an empty pgfRef whose only attribute is an
                // xlink href of "#id", with at least one character after "#".
                XmlElement reference = children[0];
                string href = reference.GetAttribute("href", Xlink);
                if (reference.NamespaceURI != Adobe || reference.LocalName != "pgfRef"
                    || reference.Attributes.Count != 1 || reference.ChildNodes.OfType<XmlElement>().Any()
                    || !string.IsNullOrWhiteSpace(reference.InnerText) || !href.StartsWith("#") || href.Length < 2) continue;
                // The switch must hold exactly the helper followed by a g, so after removal the g
                // is its only element child.
                XmlElement[] switchChildren = parent.ChildNodes.OfType<XmlElement>().ToArray();
                if (switchChildren.Length != 2 || switchChildren[0] != helper
                    || switchChildren[1].NamespaceURI != Svg || switchChildren[1].LocalName != "g") continue;
                // The referenced pgf must be the only one with that id and a direct child of the
                // root; the helper and that pgf are then removed together.
                XmlElement[] definitions = document.GetElementsByTagName("pgf", Adobe).Cast<XmlElement>()
                    .Where(node => node.GetAttribute("id") == href.Substring(1)).ToArray();
                if (definitions.Length != 1 || definitions[0].ParentNode != root) continue;
                parent.RemoveChild(helper);
                root.RemoveChild(definitions[0]);
            }
        }
    }
}
