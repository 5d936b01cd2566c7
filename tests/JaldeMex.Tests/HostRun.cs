using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JaldeMex.Tests
{
    /// <summary>Drives the host class with commands, as a run from standard input does.</summary>
    public sealed class HostRun
    {
        public readonly List<string> Lines = new List<string>();
        public readonly string Folder;
        private GameHost _host;

        public HostRun(string folder = null)
        {
            Folder = folder ?? Path.Combine(Path.GetTempPath(), "jaldemex-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            // As a run from a folder: the mod also reads that folder's UserData.
            Directory.SetCurrentDirectory(Folder);
            _host = new GameHost(Folder, Lines.Add);
            _host.Start();
        }

        /// <summary>Runs the commands, one a line, and gives the lines they printed.</summary>
        public List<string> Do(string commands)
        {
            int from = Lines.Count;
            foreach (var line in commands.Split('\n')) _host.Run(line.Trim());
            return Lines.Skip(from).ToList();
        }

        /// <summary>The scene line of the first object whose path ends with name.</summary>
        public string Scene(string name) =>
            Do("scene " + name).Skip(1).FirstOrDefault(l => l.Split(" | ")[0].EndsWith(name));

        public static UnityEngine.Vector3 Position(string sceneLine) => Vector(sceneLine.Split(" | ")[2]);

        /// <summary>The velocity a scene line shows for the object's Rigidbody.</summary>
        public static UnityEngine.Vector3 Velocity(string sceneLine) =>
            Vector(sceneLine.Split(" | ").First(s => s.StartsWith("velocity ")).Substring("velocity ".Length));

        private static UnityEngine.Vector3 Vector(string text)
        {
            var p = text.Trim('(', ')').Split(", ").Select(s => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            return new UnityEngine.Vector3(p[0], p[1], p[2]);
        }
    }
}
