/*
 * Reads fields or properties by name through reflection, and turns native UI Text components into
 * plain strings. Get looks a member up once per type and name, caches it, and reads static members
 * when given a Type. Number and Text build on Get, while Texts and Join keep only non-empty lines
 * and join them with "\n". Visible decides whether a component is actually showing.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Soltaza.Accessibility.Ui {
    internal static class NativeFields {
        static readonly Dictionary<string,MemberInfo> Cache=new Dictionary<string,MemberInfo>();
        internal static object Get(object owner,string name) {
            if (owner==null) return null;
            // Passing a Type selects static access on that type. The cache key is "FullName:name".
            Type type=owner as Type??owner.GetType(); string key=type.FullName+":"+name;
            MemberInfo member;
            if (!Cache.TryGetValue(key,out member)) {
                // Walks from the type up through its base types, trying a field before a property
                // at each level. The first match wins, which finds private members declared on a
                // base class.
                for (Type t=type; t!=null && member==null; t=t.BaseType) {
                    member=t.GetField(name,BindingFlags.DeclaredOnly|BindingFlags.Instance|BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic) as MemberInfo ?? t.GetProperty(name,BindingFlags.DeclaredOnly|BindingFlags.Instance|BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic);
                }
                // A failed lookup throws and is not cached, so each later call searches again.
                if (member==null) throw new MissingMemberException(type.FullName,name);
                Cache.Add(key,member);
            }
            FieldInfo field=member as FieldInfo;
            return field!=null ? field.GetValue(owner is Type?null:owner) : ((PropertyInfo)member).GetValue(owner is Type?null:owner,null);
        }
        /// <summary>
        /// A null value converts to 0.
        /// </summary>
        internal static int Number(object owner,string name){ return Convert.ToInt32(Get(owner,name)); }
        internal static string Text(object owner,string name){ return TextValue(Get(owner,name) as Text); }
        /// <summary>
        /// Returns null for a missing, disabled, hidden or empty Text. Otherwise returns the plain
        /// text with trailing '\r' removed.
        /// </summary>
        internal static string TextValue(Text text){ return text!=null&&text.enabled&&text.gameObject.activeInHierarchy&&!string.IsNullOrEmpty(text.text)?UiResources.Plain(text.text).TrimEnd('\r'):null; }
        internal static string Texts(object value){
            List<string> lines=new List<string>(); IEnumerable seq=value as IEnumerable;
            // A value that is not enumerable yields an empty string. With three Text items where
            // the middle one is hidden, the result is "a\nc".
            if(seq!=null) foreach(object item in seq){string s=TextValue(item as Text); if(!string.IsNullOrEmpty(s))lines.Add(s);}
            return string.Join("\n",lines.ToArray());
        }
        /// <summary>
        /// Join("a", null, "", "b") returns "a\nb".
        /// </summary>
        internal static string Join(params string[] values){ List<string> lines=new List<string>(); foreach(string s in values) if(!string.IsNullOrEmpty(s))lines.Add(s); return string.Join("\n",lines.ToArray()); }
        internal static bool Visible(Component owner){
            if(owner==null||!owner.gameObject.activeInHierarchy) return false;
            // A CanvasGroup with zero alpha on the component or any of its ancestors counts as
            // hidden.
            foreach(CanvasGroup group in owner.GetComponentsInParent<CanvasGroup>()) if(group.alpha<=0) return false;
            // A sceneCtrl with a body also needs that body active in the hierarchy.
            sceneCtrl page=owner as sceneCtrl; return page==null||page.body==null||page.body.activeInHierarchy;
        }
    }
}
