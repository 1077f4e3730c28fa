/*
 * Supplies the plugin-level metadata that Grasshopper shows for the StructureFlow assembly: its
 * name, icon, description, identifier and version.
 */
using System;
using Grasshopper.Kernel;
using System.Drawing;

namespace StructureFlow
{
    public class StructureFlowInfo : GH_AssemblyInfo
    {
        public override string Name => "StructureFlow";

        public override System.Drawing.Bitmap Icon => Properties.Resources.StructureFlow;
       
        public override string Description => "Using generalized strain to prompt structural form development.The points displacement field is derived from FEM results in software such as Karamba and SAP2000.";

        /// <summary>
        /// This identifier stands for the whole plugin assembly and needs to stay the same across
        /// builds.
        /// </summary>
        public override Guid Id => new Guid("900df31b-e9a5-43a7-b17d-2a64b6163c9e");

        public override string AuthorName => "Example Author";

        public override string AuthorContact => "author@mail.example";

        /// <summary>
        /// The version is read at run time from the compiled assembly, so it always matches the
        /// built file.
        /// </summary>
        public override string AssemblyVersion => GetType().Assembly.GetName().Version.ToString();
    }
}
