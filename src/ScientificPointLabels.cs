/*
 * Loads localized labels for scientific points from an XML document and looks them up by object,
 * bundle, model, hit and index. Each point element provides one culture-to-text map that all of
 * its model children share, and each model adds its own key, so several models can name the same
 * point. Negative identities, empty or repeated cultures and duplicate keys throw
 * InvalidDataException during construction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
namespace Soltaza.Accessibility.Ui
{
    internal sealed class ScientificPointLabels
    {
        private readonly Dictionary<string, Dictionary<string, string>> _names=new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        internal ScientificPointLabels(XmlDocument document)
        {
            foreach(XmlElement p in document.SelectNodes("/sciencePointLabels/point"))
            {
                // Non-numeric object or index attributes fail in int.Parse, and negative values
                // are rejected below.
                int obj=int.Parse(p.GetAttribute("object"),CultureInfo.InvariantCulture);
                int index=int.Parse(p.GetAttribute("index"),CultureInfo.InvariantCulture);
                if(obj<0||index<0) throw new InvalidDataException("Invalid scientific point identity.");
                Dictionary<string,string> texts=new Dictionary<string,string>(StringComparer.Ordinal);
                foreach(XmlElement text in p.SelectNodes("text"))
                {
                    string culture=text.GetAttribute("culture");
                    if(culture.Length==0||text.InnerText.Trim().Length==0||texts.ContainsKey(culture)) throw new InvalidDataException("Invalid scientific point language.");
                    texts.Add(culture,text.InnerText);
                }
                foreach(XmlElement m in p.SelectNodes("model"))
                {
                    // Bundle and hit come from the point and the name from the model; for example,
                    // object 3, bundle b, model m, hit h and index 2 give the key 3|b|m|h|2.
                    string key=Key(obj,p.GetAttribute("bundle"),m.GetAttribute("name"),p.GetAttribute("hit"),index);
                    if(_names.ContainsKey(key)) throw new InvalidDataException("Duplicate scientific point identity.");
                    _names.Add(key,texts);
                }
            }
        }
        private static string Key(int obj,string bundle,string model,string hit,int index)
        {return obj.ToString(CultureInfo.InvariantCulture)+"|"+bundle+"|"+model+"|"+hit+"|"+index.ToString(CultureInfo.InvariantCulture);}
        /// <summary>
        /// Returns null for a negative index, a null model, an unknown key or a culture the point
        /// lacks. Cultures match ordinally, with no fallback.
        /// </summary>
        internal string Get(int obj,string bundle,string model,string hit,int index,string culture)
        {
            Dictionary<string,string> texts;
            string text;
            return index>=0&&model!=null&&_names.TryGetValue(Key(obj,bundle,model,hit,index),out texts)&&texts.TryGetValue(culture,out text)?text:null;
        }
    }
}
