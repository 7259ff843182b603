// Stand-in for the Rhino host program (Rhino itself is not rebuilt). It adds the OBJ files given on
// its command line to a document, loads the plug-in and its commands as Rhino does, and reads its
// command line from standard input: a command's name runs it, "Undo", "Delete N" and "Exit" do what
// they say, and while a pick waits the typed line answers it (an object's number, or an empty line
// to cancel). Each redraw prints the document's objects.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Application = Eto.Forms.Application;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;

namespace RhinoHost
{
    public sealed class Host
    {
        public RhinoDoc Doc { get; } = new RhinoDoc();
        public Rhino.PlugIns.PlugIn PlugIn { get; }
        public IReadOnlyList<Command> Commands { get; }

        private readonly BlockingCollection<string> _answers = new BlockingCollection<string>();
        private volatile bool _picking;

        /// <summary>Loads the plug-in assembly and creates its PlugIn and every Command in it.</summary>
        public Host(string pluginAssembly, IEnumerable<string> objFiles)
        {
            foreach (var file in objFiles) Doc.Objects.Add(ReadObj(file));
            RhinoDoc.ActiveDoc = Doc;
            GetObject.PickHandler = Pick;

            var types = Assembly.Load(pluginAssembly).GetTypes().Where(t => !t.IsAbstract).ToArray();
            PlugIn = (Rhino.PlugIns.PlugIn)Activator.CreateInstance(types.Single(t => typeof(Rhino.PlugIns.PlugIn).IsAssignableFrom(t)));
            Commands = types.Where(t => typeof(Command).IsAssignableFrom(t)).Select(t => (Command)Activator.CreateInstance(t)).ToArray();
        }

        /// <summary>
        /// An OBJ file (v and f lines, quads allowed) as a Mesh, or, with a "brep:", "surface:" or
        /// "extrusion:" prefix, as that kind of object with one face per "g" group.
        /// </summary>
        public static GeometryBase ReadObj(string argument)
        {
            int colon = argument.IndexOf(':');
            string kind = colon > 1 ? argument.Substring(0, colon) : "mesh";
            string path = colon > 1 ? argument.Substring(colon + 1) : argument;
            var vertices = new List<Point3d>();
            var groups = new List<List<int[]>> { new List<int[]>() };
            foreach (var raw in File.ReadLines(path))
            {
                var parts = raw.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) continue;
                if (parts[0] == "v")
                    vertices.Add(new Point3d(Number(parts[1]), Number(parts[2]), Number(parts[3])));
                else if (parts[0] == "g" && groups[groups.Count - 1].Count > 0)
                    groups.Add(new List<int[]>());
                else if (parts[0] == "f")
                    groups[groups.Count - 1].Add(parts.Skip(1).Select(p => int.Parse(p.Split('/')[0], CultureInfo.InvariantCulture)).Select(i => i < 0 ? vertices.Count + i : i - 1).ToArray());
            }
            groups.RemoveAll(g => g.Count == 0);
            if (kind == "mesh") return ToMesh(vertices, groups.SelectMany(g => g));

            FacedGeometry faced = kind switch
            {
                "brep" => new Brep(),
                "surface" => new Surface(),
                "extrusion" => new Extrusion(),
                _ => throw new ArgumentException("Unknown object kind: " + kind)
            };
            faced.FaceMeshes.AddRange(groups.Select(g => ToMesh(vertices, g)));
            return faced;
        }

        private static double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);

        /// <summary>A mesh of the faces, holding only the vertices they use.</summary>
        private static Mesh ToMesh(List<Point3d> vertices, IEnumerable<int[]> faces)
        {
            var mesh = new Mesh();
            var index = new Dictionary<int, int>();
            int Map(int i)
            {
                if (!index.TryGetValue(i, out int j)) { j = mesh.Vertices.Count; mesh.Vertices.Add(vertices[i]); index[i] = j; }
                return j;
            }
            foreach (var f in faces)
            {
                var v = f.Select(Map).ToArray();
                if (v.Length == 4) mesh.Faces.AddFace(v[0], v[1], v[2], v[3]);
                else for (int k = 1; k + 1 < v.Length; k++) mesh.Faces.AddFace(v[0], v[k], v[k + 1]);
            }
            return mesh;
        }

        /// <summary>Runs one typed line: a command's name, Undo, Delete N or Exit.</summary>
        public void Execute(string line)
        {
            var words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            var command = Commands.FirstOrDefault(c => string.Equals(c.EnglishName, words[0], StringComparison.OrdinalIgnoreCase));
            if (command != null)
                Console.WriteLine(command.EnglishName + ": " + command.Run(Doc));
            else if (words[0].Equals("Undo", StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine(Doc.Undo() ? "Undo done." : "Nothing to undo.");
                Doc.Views.Redraw();
            }
            else if (words[0].Equals("Delete", StringComparison.OrdinalIgnoreCase) && words.Length == 2)
            {
                var obj = Numbered(words[1]);
                if (obj == null) Console.WriteLine("No object " + words[1] + ".");
                else Doc.Objects.Delete(obj.Id, true);
                Doc.Views.Redraw();
            }
            else if (words[0].Equals("Exit", StringComparison.OrdinalIgnoreCase))
                Application.Instance.Quit();
            else
                Console.WriteLine("Unknown command: " + line.Trim());
        }

        /// <summary>The document object with this number (from 1), or null.</summary>
        private RhinoObject Numbered(string text)
        {
            var objects = Doc.Objects.InOrder;
            return int.TryParse(text.Trim(), out int n) && n >= 1 && n <= objects.Count && !objects[n - 1].IsDeleted ? objects[n - 1] : null;
        }

        /// <summary>Answers the pick that waits now, or the next one.</summary>
        public void Answer(string line) => _answers.Add(line);

        private RhinoObject Pick(GetObject go)
        {
            Console.WriteLine(go.CommandPrompt + " (type an object's number, an empty line cancels):");
            Doc.Views.Redraw();
            _picking = true;
            string line = _answers.Take();
            _picking = false;
            var picked = Numbered(line);
            if (picked == null) Console.WriteLine("Pick cancelled.");
            return picked;
        }

        /// <summary>Feeds standard input to the UI thread, or to a waiting pick, until it ends.</summary>
        public void ReadInput(TextReader input)
        {
            string line;
            while ((line = input.ReadLine()) != null)
            {
                string typed = line;
                if (_picking) Answer(typed);
                else Application.Instance.AsyncInvoke(() => Execute(typed));
            }
            Application.Instance.AsyncInvoke(Application.Instance.Quit);
        }

        [STAThread]
        public static int Main(string[] args)
        {
            var app = new Application(new EtoWinForms.WinFormsPlatform());
            var host = new Host("ScanAlignRhino", args);
            Console.WriteLine("Objects in the document:");
            host.Doc.Views.Redraw();
            Console.WriteLine("Commands: " + string.Join(", ", host.Commands.Select(c => c.EnglishName)) + ", Undo, Delete N, Exit");
            new System.Threading.Thread(() => host.ReadInput(Console.In)) { IsBackground = true }.Start();
            app.Run();
            return 0;
        }
    }
}
