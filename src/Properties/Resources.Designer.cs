using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Resources;

namespace StructureFlow.Properties
{
    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
    [DebuggerNonUserCode]
    internal class Resources
    {
        private static ResourceManager resourceMan;
        private static CultureInfo resourceCulture;

        internal Resources()
        {
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("StructureFlow.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static CultureInfo Culture
        {
            get => resourceCulture;
            set => resourceCulture = value;
        }

        internal static Bitmap Adaptability => (Bitmap)ResourceManager.GetObject("Adaptability", resourceCulture);

        internal static Bitmap Externalization => (Bitmap)ResourceManager.GetObject("Externalization", resourceCulture);

        internal static Bitmap Resonance => (Bitmap)ResourceManager.GetObject("Resonance", resourceCulture);

        internal static Bitmap StructureFlow => (Bitmap)ResourceManager.GetObject("StructureFlow", resourceCulture);
    }
}
