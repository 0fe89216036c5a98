/*
 * Logs the native UI's page and window lifecycle for diagnostics. Install picks methods from the
 * native UI types by name and signature, passes each to NativeHooks.Patch with handler names, and
 * counts them. It also subscribes to Unity's scene load and unload events, then writes one trace
 * entry with the total. Call formats one lifecycle event, and SceneRequest resolves a requested
 * scene type to its page. Dispose removes only the two scene-event subscriptions, so each Install
 * call adds another pair.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml.Serialization;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Soltaza.Accessibility.Ui {
    internal sealed class DebugPageTrace : IDisposable {
        /// <summary>
        /// Reflected handle to titleCtrlRoot's scene_list_, which SceneRequest indexes by scene
        /// type.
        /// </summary>
        readonly UiRuntime _runtime; readonly FieldInfo _scenes = UiResources.Field(typeof(titleCtrlRoot), "scene_list_");
        internal DebugPageTrace(UiRuntime runtime) { _runtime=runtime; }
        internal void Install(Harmony harmony) {
            int count=0;
            // Exact lifecycle owners in the native UI assembly.
            foreach (Type type in typeof(sceneCtrl).Assembly.GetTypes()) {
                // IsAssignableFrom admits sceneCtrl itself as well as every subclass.
                if (!typeof(sceneCtrl).IsAssignableFrom(type)) continue;
                // DeclaredOnly makes each inherited Play or End be found only on its declaring
                // type, not once per subclass.
                foreach (MethodInfo method in type.GetMethods(BindingFlags.DeclaredOnly|BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic)) {
                    if (method.Name!="Play" && method.Name!="End") continue;
                    // Keeps only the parameterless, void-returning overloads that have an IL body.
                    if (method.GetParameters().Length!=0||method.ReturnType!=typeof(void)||method.IsAbstract||method.GetMethodBody()==null) continue;
                    NativeHooks.Patch(harmony,method,"PageBefore","PageAfter",null);
                    count++;
                }
            }
            // Chooses the overload of Scene that takes a SceneType, so a same-named method with
            // another signature is not picked.
            MethodInfo sceneRequest=AccessTools.Method(typeof(titleCtrlRoot),"Scene",new[]{typeof(titleCtrlRoot.SceneType)});
            NativeHooks.Patch(harmony,sceneRequest,"SceneRequest",null,null);
            // Child windows are traced at their open/close methods and open-state setters.
            foreach (Type type in new[]{typeof(optionCtrl),typeof(SaveLoadUICtrl),typeof(messageBoxCtrl)}) {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.DeclaredOnly|BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic)) {
                    if (method.IsAbstract||method.GetMethodBody()==null) continue;
                    if (method.Name=="Open"||method.Name=="Close"||method.Name=="OpenWindow"||method.Name=="CloseWindow"||method.Name=="OpenWindowSelect"||method.Name=="CloseWindowSelect") {
                        NativeHooks.Patch(harmony,method,"PageBefore","PageAfter",null); count++;
                    }
                    // Property setters are matched by their compiled names. A setter qualifies
                    // only if it takes exactly one bool.
                    if (method.Name=="set_is_open"||method.Name=="set_active") {
                        var p=method.GetParameters();
                        // PageFlag goes in the slot that holds PageAfter in the other calls, and
                        // no handler goes before it.
                        if (p.Length==1&&p[0].ParameterType==typeof(bool)) { NativeHooks.Patch(harmony,method,null,"PageFlag",null); count++; }
                    }
                }
            }
            // Release note modal: creation and decision registration.
            foreach (MethodInfo method in typeof(DialogReleaseNoteCtrl).GetMethods(BindingFlags.DeclaredOnly|BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic)) {
                if (method.IsAbstract||method.GetMethodBody()==null) continue;
                if (method.Name=="Awake"||method.Name=="RegisterDecideEvent") { NativeHooks.Patch(harmony,method,"PageBefore","PageAfter",null); count++; }
            }
            // Terms-of-service modal: initialization and cursor playback.
            foreach (MethodInfo method in typeof(DialogTermsOfServiceCtrl).GetMethods(BindingFlags.DeclaredOnly|BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic)) {
                if (method.IsAbstract||method.GetMethodBody()==null) continue;
                if (method.Name=="Initialize"||method.Name=="playCursor"||method.Name=="stopCursor") { NativeHooks.Patch(harmony,method,"PageBefore","PageAfter",null); count++; }
            }
            // A few non-sceneCtrl surfaces traced at their exact Show/Hide lifecycle methods.
            foreach (Type type in new[]{typeof(GeneralSelectPlateCtrl),typeof(GalleryArtLibraryContentsCtrl),typeof(GalleryActionStudioListWindowCtrl),typeof(ConfirmDialog),typeof(creditCtrl)}) {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.DeclaredOnly|BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic)) {
                    if (method.IsAbstract||method.GetMethodBody()==null) continue;
                    // set_IsShow is the setter of an IsShow property, traced like the lifecycle
                    // methods.
                    if (method.Name=="Show"||method.Name=="Hide"||method.Name=="Close"|| method.Name=="Play"||method.Name=="End"||method.Name=="Stop" || (method.Name=="set_IsShow")) { NativeHooks.Patch(harmony,method,"PageBefore","PageAfter",null); count++; }
                }
            }
            // These subscriptions stay active until Dispose removes them.
            SceneManager.sceneLoaded += UnityLoaded; SceneManager.sceneUnloaded += UnityUnloaded;
            _runtime.Trace("page_trace_installed","nativeTargets="+count);
        }
        internal void Call(object instance,MethodBase method,string stage) {
            UnityEngine.Object c=instance as UnityEngine.Object; sceneCtrl sc=instance as sceneCtrl;
            _runtime.Trace("page_lifecycle","stage="+stage+" page="+instance.GetType().FullName+" method="+method.DeclaringType.FullName+"."+method.Name+" id="+(c!=null?c.GetInstanceID().ToString():"<none>")+" bodyActive="+(sc!=null&&sc.body!=null?sc.body.activeInHierarchy.ToString():"<not-sceneCtrl>"));
        }
        internal void SceneRequest(titleCtrlRoot root,titleCtrlRoot.SceneType requested) {
            // The enum's integer value is the list index: a request whose value is 2 looks up
            // scenes[2]. Negative, out-of-range or null slots log "<no-target>".
            var scenes=(List<sceneCtrl>)_scenes.GetValue(root); int i=(int)requested;
            _runtime.Trace("scene_request","scene="+requested+" index="+i+" target="+((i>=0&&i<scenes.Count&&scenes[i]!=null)?scenes[i].GetType().FullName:"<no-target>")+" root="+root.GetInstanceID());
        }
        void UnityLoaded(Scene s,LoadSceneMode m){ _runtime.Trace("unity_scene_loaded","name="+s.name+" mode="+m); }
        void UnityUnloaded(Scene s){ _runtime.Trace("unity_scene_unloaded","name="+s.name); }
        public void Dispose(){ SceneManager.sceneLoaded-=UnityLoaded; SceneManager.sceneUnloaded-=UnityUnloaded; }
    }
}
