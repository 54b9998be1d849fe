using System;
using System.IO;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KSPAICorp.Tests
{
    /// <summary>Runs typed commands through the host, as a player would, and keeps what it printed.</summary>
    public class Session
    {
        public string Output = "";

        public Session(Game.Modes mode = Game.Modes.CAREER) { Capture(() => Program.Start(mode)); }

        public string Run(params string[] commands)
        {
            string before = Output;
            foreach (string c in commands) Capture(() => Program.Execute(c));
            return Output.Substring(before.Length);
        }

        void Capture(Action a)
        {
            var old = Console.Out;
            var w = new StringWriter();
            Console.SetOut(w);
            try { a(); } finally { Console.SetOut(old); Output += w.ToString(); }
        }

        /// <summary>The window's lines as drawn in the last frame.</summary>
        public string Window { get { return string.Join("\n", GUIRecorder.Lines); } }

        public Session Founded(string name = "Nebula Minds")
        {
            Run("toolbar", "type companyName " + name, "click Found");
            return this;
        }
    }
}
