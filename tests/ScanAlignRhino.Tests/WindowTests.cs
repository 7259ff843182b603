/*
 * Exercises the alignment window end to end through HostSession: each test opens a session, picks
 * objects by typed answers, clicks controls by name and reads back labels, the status line and the
 * log. Reads and writes of form state go through HostSession.Ui. Picked fixes the order most tests
 * rely on: target first, then source, then a preset, before any Align. Texts start in Italian and
 * switch to English after the EN click. Geometry results are judged by vertex distances against
 * freshly built shapes.
 */
using System;
using System.IO;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino.Geometry;
using ScanAlignRhino.UI;
using Xunit;

namespace ScanAlignRhino.Tests
{
    /// <summary>The jobs of shared/JOBS.md, each driven through the window as the host joins it.</summary>
    [Collection("window")]
    public class WindowTests
    {
        static Mesh Target() => Shapes.Terrain(24);
        /// <summary>
        /// Source is the target moved by Shapes.Motion, so a good alignment should bring its
        /// vertices back onto Target's.
        /// </summary>
        static Mesh Source() => Shapes.Moved(Target(), Shapes.Motion);

        /// <summary>
        /// Vertices are paired by index, so both meshes must keep the same vertex order. Zip stops
        /// at the shorter list, Max throws on an empty one, and b must be a Mesh or the cast
        /// throws.
        /// </summary>
        static double MaxDistance(Mesh a, GeometryBase b) => a.Vertices.Zip(((Mesh)b).Vertices, (p, q) => p.DistanceTo(q)).Max();

        /// <summary>
        /// The answers "1" and "2" name the objects in the order they are given to HostSession,
        /// here target then source.
        /// </summary>
        static HostSession Picked() => Picked(new HostSession(Target(), Source()));

        /// <summary>Picks object 1 as TARGET and 2 as SOURCE, and chooses the fast preset.</summary>
        static HostSession Picked(HostSession s)
        {
            s.Pick(true, "1");
            s.Pick(false, "2");
            s.Click("PresetVeloce");
            return s;
        }

        [Fact]
        public void CommandOpensOneWindowAndANewOneAfterClose()
        {
            // The window is expected to be visible as soon as the session opens.
            using var s = new HostSession();
            Assert.True(HostSession.Ui(() => s.Form.Visible));
            HostSession.Ui(() => s.Host.Execute("ScanAlign"));
            // Running the command while the window is open must hand back the same form, not a
            // second one.
            Assert.Same(s.Form, s.OpenForm());
            HostSession.Ui(() => s.Form.Close());
            Assert.True(s.Form.IsDisposed);
            // Once the form is closed and disposed, the same command must build a new form.
            HostSession.Ui(() => s.Host.Execute("ScanAlign"));
            var second = s.OpenForm();
            Assert.NotSame(s.Form, second);
            HostSession.Ui(() => second.Close());
        }

        [Fact]
        public void LanguageButtonsSwitchEveryTextOfTheShownWindow()
        {
            using var s = new HostSession();
            // Choosing a preset before the switch checks that button texts chosen earlier are
            // translated too.
            s.Click("PresetVeloce");
            Assert.Equal("Allineamento scansioni", HostSession.Ui(() => s.Form.Title));
            s.Click("EN");
            Assert.Equal("Scan Alignment", HostSession.Ui(() => s.Form.Title));
            Assert.Equal("Fast", s.Button("PresetVeloce").Text);
            Assert.Equal("Status: Ready", s.Status);
            Assert.Equal("Target: (none)", s.Label("TargetPrefix"));
            var en = s.Button("EN");
            var it = s.Button("IT");
            // The active language is marked by a bold button, and only that one.
            Assert.True(HostSession.Ui(() => en.Font.Bold && !it.Font.Bold));
        }

        [Fact]
        public void PickShowsTheObjectAndACancelledPickChangesNothing()
        {
            using var s = new HostSession(Target(), Source());
            s.Pick(false, "2");
            // InOrder[1] is the second object, the source. The label shows the first 8 characters
            // of its Id.
            string expected = "Source: Mesh (" + s.Host.Doc.Objects.InOrder[1].Id.ToString().Substring(0, 8) + ")";
            Assert.Equal(expected, s.Label("SourcePrefix"));
            // An empty answer counts as a cancelled pick and leaves the shown source unchanged.
            s.Pick(false, "");
            Assert.Equal(expected, s.Label("SourcePrefix"));
            // "7" names no object, so the target stays unset.
            s.Pick(true, "7");
            Assert.Equal("Target: (nessuno)", s.Label("TargetPrefix"));
        }

        [Fact]
        public void AlignMovesTheSourceOntoTheTargetAndReportsIt()
        {
            using var s = Picked();
            string status = s.Align();
            Assert.StartsWith("Stato: completato — RMS", status);
            // The status text is passed as the failure message, so a miss shows the reported RMS.
            Assert.True(MaxDistance(Target(), s.Geometry(2)) < 0.05, status);
            Assert.Contains("ICP punto-piano 3", s.Log);
            string deviation = s.Label("DeviationTemplate");
            Assert.Contains("prima", deviation);
            // The deviation line is rendered again in the new language.
            s.Click("EN");
            Assert.StartsWith("Deviation from target", s.Label("DeviationTemplate"));
            Assert.True(s.Button("RestoreButton").Enabled);
        }

        [Fact]
        public void PresetAndSeedReachTheRun()
        {
            using var s = Picked();
            s.Align();
            // This log line shows that the preset chosen in Picked reached the run.
            Assert.Contains("ICP punto-punto 1: 1/18", s.Log);
            var first = ((Mesh)s.Geometry(2)).Vertices[0];
            HostSession.Ui(() => s.Host.Execute("Undo"));
            s.Align();
            // With the same seed, a second run after Undo lands the first vertex in exactly the
            // same place.
            Assert.Equal(first, ((Mesh)s.Geometry(2)).Vertices[0]);
            HostSession.Ui(() => s.Host.Execute("Undo"));
            // Single throws unless the form holds exactly one NumericStepper.
            var stepper = HostSession.Ui(() => s.Form.Children.OfType<NumericStepper>().Single());
            HostSession.Ui(() => stepper.Value = 7);
            s.Align();
            // Setting the stepper to 7 must change the result, so its value reaches the run.
            Assert.NotEqual(first, ((Mesh)s.Geometry(2)).Vertices[0]);
        }

        [Fact]
        public void BrepTargetAndExtrusionSourceAlignAndTheExtrusionBecomesABrep()
        {
            // A fixed temp folder is used; the files are overwritten on each run.
            string dir = Path.Combine(Path.GetTempPath(), "scanalign-obj");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "t.obj"), Obj(Target()));
            File.WriteAllText(Path.Combine(dir, "s.obj"), Obj(Source()));
            using var s = Picked(new HostSession(
                RhinoHost.Host.ReadObj("brep:" + Path.Combine(dir, "t.obj")),
                RhinoHost.Host.ReadObj("extrusion:" + Path.Combine(dir, "s.obj"))));
            string status = s.Align();
            var brep = Assert.IsType<Brep>(s.Geometry(2));
            // The two g groups written by Obj become two face meshes.
            Assert.Equal(2, brep.FaceMeshes.Count);
            // Brep vertices are spread over its face meshes, so bounding-box minimum corners are
            // compared instead of vertex pairs.
            Assert.True(new BoundingBox(brep.FaceMeshes.SelectMany(m => m.Vertices)).Min.DistanceTo(new BoundingBox(Target().Vertices).Min) < 0.1, status);
        }

        /// <summary>The mesh as OBJ text, its faces split into two g groups.</summary>
        static string Obj(Mesh mesh)
        {
            var text = new System.Text.StringBuilder();
            foreach (var v in mesh.Vertices) text.AppendLine(FormattableString.Invariant($"v {v.X} {v.Y} {v.Z}"));
            for (int i = 0; i < mesh.Faces.Count; i++)
            {
                // A group starts at face 0 and at Count / 2. With 10 faces the groups start at
                // faces 0 and 5. With 1 face, Count / 2 is 0, so there is only one group.
                if (i == 0 || i == mesh.Faces.Count / 2) text.AppendLine("g part" + i);
                var f = mesh.Faces[i];
                // OBJ indices start at 1, hence the + 1. D is written for every face.
                text.AppendLine($"f {f.A + 1} {f.B + 1} {f.C + 1} {f.D + 1}");
            }
            return text.ToString();
        }

        [Fact]
        public void RestorePutsTheSourceBackOnceAndANewSourceClearsIt()
        {
            using var s = Picked();
            s.Align();
            s.Click("RestoreButton");
            Assert.True(MaxDistance(Source(), s.Geometry(2)) < 1e-9);
            Assert.Equal("Stato: ripristinato all'allineamento precedente.", s.Status);
            // Restore works once and is then disabled.
            Assert.False(s.Button("RestoreButton").Enabled);

            s.Align();
            // Picking the source again after an alignment drops both the restore point and the
            // deviation line.
            s.Pick(false, "2");
            Assert.False(s.Button("RestoreButton").Enabled);
            Assert.DoesNotContain(HostSession.Ui(() => s.Form.Children.OfType<Label>().Select(l => l.Text).ToArray()), t => t.StartsWith("Scostamento"));
        }

        [Fact]
        public void OneUndoRevertsAnAlignment()
        {
            using var s = Picked();
            s.Align();
            HostSession.Ui(() => s.Host.Execute("Undo"));
            Assert.True(MaxDistance(Source(), s.Geometry(2)) < 1e-9);
        }

        [Fact]
        public void FailuresShowInTheStatus()
        {
            using var s = new HostSession(Target(), Source());
            // Align with nothing picked returns this message instead of running.
            Assert.Equal("Stato: seleziona target e source prima di allineare.", s.Align());

            Picked(s).Align();
            // A language switch during the next run and after its failure shows that run, not the last result.
            s.Click("AlignButton");
            s.Click("EN");
            Assert.DoesNotContain(HostSession.Ui(() => s.Form.Children.OfType<Label>().Select(l => l.Text).ToArray()), t => t.StartsWith("Deviation"));
            // Deleting the picked source makes the next Align fail.
            HostSession.Ui(() => s.Host.Execute("Delete 2"));
            Assert.Equal("Status: ERROR — The SOURCE object is no longer in the document (was it deleted?).", s.Align());
            s.Click("IT");
            // Only the prefix follows the language; the error text itself stays in English.
            Assert.Equal("Stato: ERRORE — The SOURCE object is no longer in the document (was it deleted?).", s.Status);

            s.Pick(false, "1");
            s.Align();
            // Deleting the aligned source leaves Restore with nothing to put back.
            HostSession.Ui(() => s.Host.Execute("Delete 1"));
            s.Click("RestoreButton");
            Assert.Equal("Stato: oggetto SOURCE non trovato, impossibile ripristinare.", s.Status);
        }
    }
}
