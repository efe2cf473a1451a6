/*
 * Adds My.WebServices to MyProject as a per-thread MyWebServices object taken from
 * m_MyWebServicesObjectProvider. MyWebServices carries the MyGroupCollection attribute, which ties
 * SOAP client proxy types to its Create__Instance__ and Dispose__Instance__ helpers. It overrides
 * the Object members only to hide them from the editor.
 */
using System;
using System.ComponentModel;

namespace My {
    /// <summary>
    /// Class MyProject.
    /// </summary>
    internal sealed partial class MyProject {
        /// <summary>
        /// Provides My.WebServices for the assembly containing the current type.
        /// </summary>
        [global::System.ComponentModel.Design.HelpKeywordAttribute("My.WebServices")]
        internal static MyWebServices WebServices {
            [global::System.Diagnostics.DebuggerHiddenAttribute()]
            get {
                return m_MyWebServicesObjectProvider.GetInstance;
            }
        }
        
        [EditorBrowsable(EditorBrowsableState.Never)]
        [global::Microsoft.VisualBasic.MyGroupCollectionAttribute("System.Web.Services.Protocols.SoapHttpClientProtocol", "Create__Instance__", "Dispose__Instance__", "")]
        internal sealed class MyWebServices {
            [global::System.Diagnostics.DebuggerHiddenAttribute()]
            [EditorBrowsable(EditorBrowsableState.Never)]
            public override bool Equals(object o) {
                // GetObjectValue passes reference objects through and returns a boxed copy for
                // boxed value types; Object.Equals then compares by reference.
                return base.Equals(global::System.Runtime.CompilerServices.RuntimeHelpers.GetObjectValue(o));
            }
            
            [global::System.Diagnostics.DebuggerHiddenAttribute()]
            [EditorBrowsable(EditorBrowsableState.Never)]
            public override int GetHashCode() {
                return base.GetHashCode();
            }
            
            [global::System.Diagnostics.DebuggerHiddenAttribute()]
            [EditorBrowsable(EditorBrowsableState.Never)]
            internal new global::System.Type GetType() {
                // Hides Object.GetType with an internal version that returns the static type
                // MyWebServices.
                return typeof(MyWebServices);
            }
            
            [global::System.Diagnostics.DebuggerHiddenAttribute()]
            [EditorBrowsable(EditorBrowsableState.Never)]
            public override string ToString() {
                return base.ToString();
            }
            
            [global::System.Diagnostics.DebuggerHiddenAttribute()]
            private static T Create__Instance__<T>(T instance) where T : new() {
                if ((instance == null)) {
                    return new T();
                }
                else {
                    return instance;
                }
            }
            
            [global::System.Diagnostics.DebuggerHiddenAttribute()]
            private void Dispose__Instance__<T>(ref T instance) {
                // Only clears the caller's reference to default(T); Dispose is not called on the
                // object.
                instance = default(T);
            }
            
            [global::System.Diagnostics.DebuggerHiddenAttribute()]
            [EditorBrowsable(EditorBrowsableState.Never)]
            public MyWebServices() {
            }
        }
    }
}
