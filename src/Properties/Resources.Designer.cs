using System.Resources;
using System.Drawing;
namespace SynoLix.Properties
{
    /// <summary>
    ///   Egy strongly-typed resource osztaly, erőforrások kereséséhez.
    /// </summary>
    // To add or remove a member, edit your .ResX file then rerun ResGen
    // with the /str option, or rebuild your VS project.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    
    public class Resources 
    {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager manager = new global::System.Resources.ResourceManager("SynoLix.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = manager;
                }
                return resourceMan;
            }
        }

        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to 
        /// &lt;!DOCTYPE html&gt;
        /// &lt;html lang=&quot;en&quot;&gt;
        /// &lt;head&gt;
        ///   &lt;meta charset=&quot;UTF-8&quot;&gt;
        ///   &lt;meta http-equiv=&quot;X-UA-Compatible&quot; content=&quot;IE=edge&quot;&gt;
        ///   &lt;meta name=&quot;viewport&quot; content=&quot;width=device-width, initial-scale=1.0&quot;&gt;
        ///   &lt;style&gt;
        ///     p{
        ///       font: message-box;
        ///       text-align: center;
        ///       padding-top:0.1rem;
        ///       margin-top:4rem;
        ///     }
        ///     div{
        ///       display: flex;
        ///       justify-content: center;
        ///     }
        ///     svg{
        ///       height: 3rem;
        ///       stroke: rgb(45, 122, 181);
        ///       stroke-dasharray: 236px 0;
        ///       stroke-dashoffset: 472px;
        ///       animation: dash 1.5s 0.2s linear infinite alternate;
        ///       overflow: visible;
        ///       padding-top: 1rem;
        ///     }
        ///     @keyframes dash{
        ///       to{
        ///         stroke-dashoffset: 236px ;
        ///       }
        ///     }
        ///     @media (prefers-color-scheme: dark) {
        ///       svg {
        ///         stroke: #90bee2;
        ///       }
        ///     }
        ///   &lt;/style&gt;
        /// &lt;/head&gt;
        /// &lt;body&gt;
        ///   &lt;d [rest of string was truncated]&quot;;.
        /// </summary>
        public static string LoginOk_html {
            get {
                return ResourceManager.GetString("LoginOk.html", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Icon.
        /// </summary>
        public static System.Drawing.Icon Main_icon {
            get {
                object obj = ResourceManager.GetObject("Main_icon", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
    }
}
