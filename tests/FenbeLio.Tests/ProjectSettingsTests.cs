/*
 * Covers the project-level settings. The settings command is run behind the gate, and the
 * family-choice stores are saved and read back. The test also checks the project origin
 * conversion, loading family files from the add-in folder, and resetting wiring-tag
 * simplifications. Each store keeps its value in a private static field named current. Clearing
 * that field by reflection makes the next Current() rebuild the value from what Save stored, not
 * from the cached object.
 */
using System;
using System.IO;
using System.Reflection;
using App.Electrical;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FenbeLio.Commands;
using FenbeLio.Revit.Services;
using Xunit;

namespace FenbeLio.Tests
{
    [Collection("auth")]
    public class ProjectSettingsTests
    {
        /// <summary>
        /// Sets the store's private static current field to null so Current() cannot return the
        /// cached object.
        /// </summary>
        private static void Forget(Type store) =>
            store.GetField("current", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

        [Fact]
        public void Settings_behind_the_gate_save_and_read_back()
        {
            string message = "";
            var data = new ExternalCommandData { Application = new UIApplication(new Document()) };
            // When the gate refuses, Execute returns Cancelled.
            Assert.Equal(Result.Cancelled, new ConfiguracoesProjetoCommand().Execute(data, ref message, new ElementSet()));

            TagFamilyStore.Save(new TagFamilyConfig { Primary = new FamilyReference { Name = "Tag Tomada", Code = "T1" } });
            ElementFamilyStore.Save(new ElementFamilyConfig { Element = new FamilyReference { Name = "Interruptor", Code = "S1" } });
            // Both caches are dropped so the asserts below read what Save stored.
            Forget(typeof(TagFamilyStore));
            Forget(typeof(ElementFamilyStore));
            Assert.Equal("T1", TagFamilyStore.Current().Primary.Code);
            // Secondary was never set, so it reads back as null.
            Assert.Null(TagFamilyStore.Current().Secondary);
            Assert.Equal("Interruptor", ElementFamilyStore.Current().Element.Name);

            // 3.048 m is 10 ft, so BaseX gives the value in feet; it is compared to 9 decimal
            // places.
            ProjectOrigin.SetBaseXMeters(3.048);
            Assert.Equal(10, ProjectOrigin.BaseX(), 9);
        }

        [Fact]
        public void Family_loading_loads_each_family_file_once()
        {
            // The family folder sits beside the test assembly. An empty .rfa file written there is
            // the one family to load.
            string dir = Path.Combine(Path.GetDirectoryName(typeof(FamilyLoader).Assembly.Location), FamilyLoader.Folder);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "Legenda_Fiação_NB_Tools.rfa"), "");
            var doc = new Document();

            // An empty name matches no loaded family.
            Assert.False(FamilyLoader.EnsureFamilyLoaded(doc, ""));
            var first = FamilyLoader.LoadAllFamilies(doc);
            var second = FamilyLoader.LoadAllFamilies(doc);
            // The first pass loads the one file. The second counts it as failed instead of loading
            // it again.
            Assert.Equal((1, 0), (first.Loaded, first.Failed));
            Assert.Equal((0, 1), (second.Loaded, second.Failed));
            // The lookup matches the lowercase name given without the .rfa extension.
            Assert.True(FamilyLoader.EnsureFamilyLoaded(doc, "legenda_fiação_nb_tools"));
        }

        [Fact]
        public void Simplification_reset_unhides_wiring_tags_and_deletes_markers_and_legend()
        {
            var doc = new Document();
            var annotation = Category.GetCategory(doc, BuiltInCategory.OST_GenericAnnotation);
            using var tx = new Transaction(doc, "t");
            tx.Start();
            var plan = doc.Add(new ViewPlan { Name = "Térreo" });
            doc.Add(new View { Name = SimplificacaoTagsService.NomeLegendView, ViewType = ViewType.Legend });
            FamilySymbol Symbol(string family) =>
                doc.Add(new FamilySymbol { Family = doc.Add(new Family { Name = family, FamilyCategory = annotation }) });
            // A wiring tag and a legend-family marker are placed on the plan, and the tag is then
            // hidden in it.
            var tag = doc.Create.NewFamilyInstance(XYZ.Zero, Symbol("Fiação Geral_NB_Tools"), plan);
            doc.Create.NewFamilyInstance(XYZ.BasisX, Symbol(SimplificacaoTagsService.FamiliaLegenda), plan);
            plan.HideElements(new[] { tag.Id });

            SimplificacaoTagsService.ResetarSimplificacoes(doc, out int indices, out int tags);
            // One of each is reported, and the hidden tag is visible again.
            Assert.Equal((1, 1), (indices, tags));
            Assert.False(tag.IsHidden(plan));
            // The view named NomeLegendView no longer exists after the reset.
            Assert.Null(CircuitExport.SingleLineDiagramViews.FindViewByName(doc, SimplificacaoTagsService.NomeLegendView));

            // A second reset finds nothing left to undo, so both counts are 0.
            SimplificacaoTagsService.ResetarSimplificacoes(doc, out indices, out tags);
            Assert.Equal((0, 0), (indices, tags));
        }
    }
}
