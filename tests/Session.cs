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
            foreach (string c in commands) { Output += "> " + c + "\n"; Capture(() => Program.Execute(c)); }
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

        /// <summary>Opens the window if it is closed.</summary>
        public Session Open()
        {
            if (GUIRecorder.Lines.Count == 0) Run("toolbar");
            return this;
        }

        public const string Rig = "AICorp_Controller,AICorp_Connector,AICorp_TowerBasic,AICorp_TowerBasic,batteryBankLarge,rtg,radPanelSm";

        /// <summary>Launches a vessel, flies it once so its controller gets an id, and connects it under the vessel's name.</summary>
        public Session Datacentre(string vessel, string parts = Rig, string where = "landed")
        {
            Run("launch " + vessel + " " + parts + " " + where, "scene flight " + vessel, "tick 3", "scene spacecenter");
            Open().Run("click Possible Connections", "click Connect", "click Confirm & connect", "tick 2");
            return this;
        }

        public DatacentreRecord Dc(string name) { return AICorpScenario.Instance.Company.datacentres.First(d => d.name == name); }
    }
}
