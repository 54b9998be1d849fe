/*
 * Draws the Models tab on every IMGUI pass. Each pass draws a timed status message, a header with
 * the designer toggle, the designer form, the model list, the detail panel of the selected model
 * and a collapsible training history. The designer edits one draft record, and Commit turns that
 * very object into a saved model, selects it, copies the form's location into the detail picker
 * and starts a fresh draft with the same sizing. Each panel caches its TrainingService.Preview
 * plan and rebuilds it only when a key of design and location changes or the plan is over half a
 * second old. Selection, pending confirmations and the message live in fields because IMGUI
 * rebuilds the whole layout each frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace KSPAICorp
{
    /// <summary>
    /// Model lifecycle: the AI Model Designer and the list of existing models with their
    /// historic and live training runs, including job control.
    /// </summary>
    public class ModelsTab : AICorpTab
    {
        /// <summary>
        /// Parameter presets in billions, one small button each; 0.1 is labelled "0.1B" and 405
        /// "405B".
        /// </summary>
        static readonly double[] paramPresets = { 0.1, 1, 3, 7, 13, 70, 405 };
        /// <summary>
        /// Context choices in tokens; the toggle label divides by 1024, so 2048 shows as "2k" and
        /// 131072 as "128k".
        /// </summary>
        static readonly int[] contexts = { 2048, 4096, 8192, 32768, 131072 };

        /// <summary>
        /// The one record the designer edits in place. Commit adds this same instance to the
        /// company, so a new draft must replace it afterwards.
        /// </summary>
        AIModelRecord draft = NewDraft();
        /// <summary>
        /// Separate pickers let the designer and the detail panel hold different training locations
        /// at the same time.
        /// </summary>
        readonly LocationPicker formPicker = new LocationPicker();
        readonly LocationPicker detailPicker = new LocationPicker();

        /// <summary>
        /// Defaults are 1B parameters and 20B tokens (20 tokens per parameter, matching the
        /// compute-optimal button), BF16, Dense, 4096 context and an empty name.
        /// </summary>
        static AIModelRecord NewDraft()
        {
            return new AIModelRecord { name = "", parametersB = 1, tokensB = 20, precisionId = "BF16", architectureId = "Dense", contextLength = 4096 };
        }
        bool showForm;
        /// <summary>
        /// Id of the model whose detail panel is open, or null; only one model is open at a time.
        /// </summary>
        string selected;
        /// <summary>
        /// Each holds the id awaiting a second click, so at most one delete and one cancel
        /// confirmation are pending.
        /// </summary>
        string confirmDelete, confirmCancel;
        bool showHistory;
        string message;
        bool messageIsError;
        /// <summary>
        /// Real-time deadline after which the message is hidden; the text itself is never cleared.
        /// </summary>
        float messageUntil;
        Vector2 logScroll;
        /// <summary>
        /// Cached previews with the key they were built for and the time they were built, one set
        /// for the form and one for the detail panel.
        /// </summary>
        TrainingPlan formPlan, detailPlan;
        string formKey, detailKey;
        float formAt, detailAt;

        public override string Title { get { return "Models"; } }

        public override void Draw(AICorpScenario sc, AICorpUI ui)
        {
            var c = sc.Company;
            // realtimeSinceStartup is not scaled by Unity's time scale, so the message lasts the
            // same wall-clock time at any warp.
            if (message != null && Time.realtimeSinceStartup < messageUntil)
                GUILayout.Label(message, messageIsError ? UIKit.Bad : UIKit.Good);

            GUILayout.BeginHorizontal();
            GUILayout.Label("AI models (" + c.models.Count + ")", UIKit.Header);
            GUILayout.FlexibleSpace();
            GUILayout.Label(FinanceService.ModeText, UIKit.Muted);
            if (GUILayout.Button(showForm ? "Close designer" : "+ Design a new model", UIKit.Button, GUILayout.Width(180))) showForm = !showForm;
            GUILayout.EndHorizontal();

            if (showForm) DrawForm(sc);

            DrawList(sc);

            // The selection is re-resolved by id each frame, so when FindModel returns null, for
            // example after the model is deleted, no detail panel is drawn.
            var selectedModel = c.FindModel(selected);
            if (selectedModel != null) DrawDetail(sc, selectedModel);

            DrawHistory(c);
        }

        /// <summary>
        /// Replaces any current message and shows the new one for eight real seconds; error selects
        /// the Bad style, otherwise Good.
        /// </summary>
        void Say(string text, bool error)
        {
            message = text;
            messageIsError = error;
            messageUntil = Time.realtimeSinceStartup + 8f;
        }

        // ===================================================================================
        //  Designer
        // ===================================================================================

        void DrawForm(AICorpScenario sc)
        {
            var c = sc.Company;
            var s = sc.Settings;
            // d aliases draft, and the Row lambdas capture it, so every control writes straight
            // into the draft record.
            var d = draft;
            GUILayout.BeginVertical(UIKit.Box);
            GUILayout.Label("Model designer", UIKit.Header);

            Row("Name", () => { d.name = UIKit.TextField("mName", d.name, GUILayout.Width(300)); });
            Row("Parameters (B)", () =>
            {
                // Accepts 0.001 to 100000 billion parameters.
                d.parametersB = UIKit.NumberField("mParams", d.parametersB, 0.001, 100000, GUILayout.Width(90));
                foreach (var preset in paramPresets)
                    if (GUILayout.Button(Fmt.Num(preset, "0.#") + "B", UIKit.SmallButton, GUILayout.Width(46)))
                    {
                        d.parametersB = preset;
                        // The preset is written around the field, so the field state under the
                        // same key "mParams" is reset to pick up the new value.
                        UIKit.ResetNumberField("mParams");
                    }
                GUILayout.Label("= " + Fmt.Count(d.Parameters), UIKit.Muted);
            });
            Row("Training tokens (B)", () =>
            {
                d.tokensB = UIKit.NumberField("mTokens", d.tokensB, 0.001, 1000000, GUILayout.Width(90));
                if (GUILayout.Button("Compute-optimal (×20)", UIKit.SmallButton, GUILayout.Width(150)))
                {
                    // Sets 20 tokens per parameter, rounded to three decimals; 7B parameters gives
                    // 140B tokens and 0.1B gives 2B.
                    d.tokensB = Math.Round(d.parametersB * 20, 3);
                    UIKit.ResetNumberField("mTokens");
                }
                // Token presets are in billions, but the label formats the raw count, so 1.0 is
                // labelled as 1e9 tokens.
                foreach (var preset in new[] { 1.0, 100.0, 1000.0, 15000.0 })
                    if (GUILayout.Button(Fmt.Count(preset * 1e9), UIKit.SmallButton, GUILayout.Width(46)))
                    {
                        d.tokensB = preset;
                        UIKit.ResetNumberField("mTokens");
                    }
                GUILayout.Label("= " + Fmt.Count(d.Tokens), UIKit.Muted);
            });
            Row("Architecture", () =>
            {
                foreach (var arch in HardwareCatalogue.Architectures)
                    if (GUILayout.Toggle(d.architectureId == arch.id, arch.displayName, UIKit.Toggle,
                        GUILayout.Width(Math.Max(130, arch.displayName.Length * 7.5f))))
                        d.architectureId = arch.id;
            });
            // Shows the description of whichever architecture the draft currently resolves to.
            GUILayout.Label(d.Architecture.description, UIKit.Small);
            Row("Precision", () =>
            {
                foreach (var p in HardwareCatalogue.Precisions)
                    if (GUILayout.Toggle(d.precisionId == p.id, p.id, UIKit.Toggle, GUILayout.Width(70)))
                        d.precisionId = p.id;
            });
            GUILayout.Label(d.Precision.displayName + ": " + d.Precision.description, UIKit.Small);
            Row("Context length", () =>
            {
                foreach (var ctx in contexts)
                    if (GUILayout.Toggle(d.contextLength == ctx, (ctx / 1024) + "k", UIKit.Toggle, GUILayout.Width(62)))
                        d.contextLength = ctx;
            });
            Row("Memory savers", () =>
            {
                // The label states the trade-off to the player; the flag is only stored here.
                d.activationCheckpointing = GUILayout.Toggle(d.activationCheckpointing,
                    " Activation checkpointing (−88% activations, +33% compute)", UIKit.Toggle, GUILayout.Width(390));
                d.optimizer8bit = GUILayout.Toggle(d.optimizer8bit, " 8-bit optimiser", UIKit.Toggle, GUILayout.Width(140));
            });

            GUILayout.Label("Train on", UIKit.Bold);
            formPicker.Draw(c);

            // The key covers every field that feeds the preview plus the location. The name is
            // left out, so typing a name never triggers a recompute.
            string key = Key(d, formPicker);
            // Rebuilds on the first draw, on any key change, or when the plan is older than 0.5 s,
            // so changes outside the key still appear within half a second.
            if (formPlan == null || key != formKey || Time.realtimeSinceStartup - formAt > 0.5f)
            {
                // With no location chosen the plan is null, which keeps the start button disabled
                // below.
                formPlan = formPicker.id != null
                    ? TrainingService.Preview(c, d, formPicker.mode, formPicker.id, s)
                    : null;
                formKey = key;
                formAt = Time.realtimeSinceStartup;
            }

            GUILayout.Space(2);
            GUILayout.Label("Estimate", UIKit.Bold);
            // Validate returns null for a valid design; otherwise its message replaces the
            // estimate.
            string validation = TrainingSimulator.Validate(d);
            if (validation != null)
                UIKit.Error(validation);
            else
                PlanView.Draw(formPlan, d, s, true);

            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            // Saving needs only a valid design, while starting also needs a feasible plan, hence
            // the two different GUI.enabled values.
            GUI.enabled = validation == null;
            if (GUILayout.Button("Save design", UIKit.Button, GUILayout.Width(140)))
            {
                // Commit also closes the designer and replaces the draft, so the form is empty on
                // its next opening.
                var saved = Commit(c);
                Say("Model '" + saved.name + "' designed. Start its training any time from the list below.", false);
            }
            GUI.enabled = validation == null && formPlan != null && formPlan.feasible;
            if (GUILayout.Button("Create and start training", UIKit.Button, GUILayout.Width(220)))
            {
                // The model is committed before Start, so if Start fails the model remains in the
                // list as designed and only the error message appears.
                var saved = Commit(c);
                string error;
                // Start signals failure by returning null and filling error; the formPicker values
                // it reads stay unchanged by Commit.
                if (TrainingService.Start(c, saved, formPicker.mode, formPicker.id, s, out error) == null)
                    Say("Could not start training: " + error, true);
                else
                    Say("Training of '" + saved.name + "' started.", false);
            }
            // Restores GUI.enabled so the controls drawn after the designer are not greyed out.
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }

        AIModelRecord Commit(CompanyState c)
        {
            // saved is the draft object itself, which is why a new draft is built below instead of
            // clearing this one.
            var saved = draft;
            // The "N" format gives 32 hex digits with no hyphens.
            saved.id = Guid.NewGuid().ToString("N");
            saved.name = saved.name.Trim();
            // Creation time is stored in game universal time, not real time.
            saved.createdUT = Planetarium.GetUniversalTime();
            c.models.Add(saved);
            // Opening the new model and copying the form's location means its detail panel
            // immediately shows the same target.
            selected = saved.id;
            detailPicker.mode = formPicker.mode;
            detailPicker.id = formPicker.id;
            // Keep previous sizing, start a fresh model.
            draft = NewDraft();
            draft.parametersB = saved.parametersB;
            draft.tokensB = saved.tokensB;
            draft.precisionId = saved.precisionId;
            draft.architectureId = saved.architectureId;
            draft.contextLength = saved.contextLength;
            draft.activationCheckpointing = saved.activationCheckpointing;
            draft.optimizer8bit = saved.optimizer8bit;
            showForm = false;
            return saved;
        }

        /// <summary>
        /// Joins the plan-relevant fields with "|" separators. Because it is a plain string, equal
        /// settings give equal keys across frames, and any change gives a different key.
        /// </summary>
        static string Key(AIModelRecord m, LocationPicker p)
        {
            return m.parametersB + "|" + m.tokensB + "|" + m.precisionId + "|" + m.architectureId + "|" +
                   m.contextLength + "|" + m.activationCheckpointing + "|" + m.optimizer8bit + "|" + p.mode + "|" + p.id;
        }

        /// <summary>
        /// Lays out one labelled row: a fixed 130 px label column, the caller's controls, then
        /// flexible space that keeps them left-aligned.
        /// </summary>
        static void Row(string label, Action body)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, UIKit.Label, GUILayout.Width(130));
            body();
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        // ===================================================================================
        //  Model list
        // ===================================================================================

        void DrawList(AICorpScenario sc)
        {
            var c = sc.Company;
            if (c.models.Count == 0)
            {
                // Empty state: the hint replaces the list, and the method returns before any rows
                // are drawn.
                GUILayout.Label("No models yet. Design one, choose a datacentre or cluster, and start training. " +
                    "Training runs in the background while you fly, warp or visit other scenes.", UIKit.Wrap);
                return;
            }
            // Iterates a snapshot copy of the models list rather than the list itself.
            foreach (var m in c.models.ToList())
            {
                var job = c.FindJob(m.currentJobId);
                bool isOpen = selected == m.id;
                GUILayout.BeginVertical(UIKit.Box);
                GUILayout.BeginHorizontal();
                if (GUILayout.Button(isOpen ? "▼" : "►", UIKit.SmallButton, GUILayout.Width(26)))
                    selected = isOpen ? null : m.id;
                GUILayout.Label(m.name, UIKit.Bold, GUILayout.Width(190));
                GUILayout.Label(Fmt.Count(m.Parameters) + " • " + Fmt.Count(m.Tokens) + " tok • " + m.precisionId +
                    " • " + m.Architecture.displayName, UIKit.Small, GUILayout.Width(330));
                GUILayout.FlexibleSpace();
                GUILayout.Label(StatusText(m, job), StatusStyle(m));
                GUILayout.EndHorizontal();
                // Any model that has left Designed status gets a progress bar, including trained
                // and cancelled ones.
                if (m.status != ModelStatus.Designed)
                {
                    string caption = Fmt.Pct(m.trainingProgress, "0.##");
                    // Remaining time appears only for an active, running job with a positive rate.
                    // For example, 1e12 tokens total, 4e11 done at 1e6 tokens/s gives 6e5 seconds
                    // left.
                    if (job != null && job.IsActive && job.state == JobState.Running && job.tokensPerSecond > 0)
                        caption += "  •  " + Fmt.Duration((job.tokensTotal - job.tokensDone) / job.tokensPerSecond) + " left";
                    UIKit.ProgressBar(m.trainingProgress, ProgressColor(m), caption, 14);
                }
                GUILayout.EndVertical();
            }
        }

        /// <summary>
        /// Cancelled and any status without its own case fall to the default branch.
        /// </summary>
        static string StatusText(AIModelRecord m, TrainingJobRecord job)
        {
            switch (m.status)
            {
                case ModelStatus.Designed: return "Designed";
                case ModelStatus.Training: return "Training";
                case ModelStatus.Waiting: return "Paused (waiting for resources)";
                case ModelStatus.Paused: return "Paused";
                case ModelStatus.Trained: return "Trained • capability " + Fmt.Num(m.capability, "0.0");
                default: return "Cancelled at " + Fmt.Pct(m.trainingProgress, "0.#");
            }
        }

        static GUIStyle StatusStyle(AIModelRecord m)
        {
            switch (m.status)
            {
                case ModelStatus.Training:
                case ModelStatus.Trained:
                    return UIKit.Good;
                case ModelStatus.Waiting:
                case ModelStatus.Paused:
                    return UIKit.Warn;
                case ModelStatus.Cancelled:
                    return UIKit.Muted;
            }
            // Designed, and any status not listed, uses the plain label style.
            return UIKit.Label;
        }

        static Color ProgressColor(AIModelRecord m)
        {
            switch (m.status)
            {
                case ModelStatus.Training: return new Color(0.25f, 0.7f, 0.35f);
                case ModelStatus.Trained: return new Color(0.2f, 0.55f, 0.9f);
                case ModelStatus.Cancelled: return new Color(0.4f, 0.4f, 0.4f);
            }
            // Amber is the fallback for Waiting, Paused and any other status.
            return new Color(0.85f, 0.6f, 0.15f);
        }

        // ===================================================================================
        //  Detail and job control
        // ===================================================================================

        void DrawDetail(AICorpScenario sc, AIModelRecord m)
        {
            var c = sc.Company;
            var s = sc.Settings;
            var job = c.FindJob(m.currentJobId);
            GUILayout.BeginVertical(UIKit.Box);
            GUILayout.Label(m.name, UIKit.Header);
            // Active parameters are the total times the architecture's active fraction, and tokens
            // per parameter is tokens divided by parameters; 20B tokens on a 1B model shows "20".
            GUILayout.Label(Fmt.Count(m.Parameters) + " parameters (" + Fmt.Count(m.Parameters * m.Architecture.activeFraction) +
                " active) • " + Fmt.Count(m.Tokens) + " training tokens (" + Fmt.Num(m.Tokens / m.Parameters, "0.#") +
                " per parameter) • " + m.Precision.displayName + " • " + m.Architecture.displayName + " • " +
                (m.contextLength / 1024) + "k context" + (m.activationCheckpointing ? " • activation checkpointing" : "") +
                (m.optimizer8bit ? " • 8-bit optimiser" : ""), UIKit.Small);

            // An unfinished job shows live controls. Otherwise the start panel is drawn and given
            // the last job, which may be null, for its log.
            if (job != null && !job.IsFinished)
                DrawJob(sc, m, job);
            else
                DrawStartPanel(sc, m, job);

            if (m.status == ModelStatus.Trained)
            {
                UIKit.Stat("Capability score", Fmt.Num(m.capability, "0.0") + "  (completed " + Fmt.Date(m.completedUT) + ")", 160);
                // Licensing is offered only when funds are in use and the setting is on. Daily
                // income is capability times the rate; capability 50 at 100 per point shows
                // +5,000.
                if (FinanceService.UsesFunds && s.licensingEnabled)
                {
                    bool licensed = GUILayout.Toggle(m.licensed, " License this model to customers (+" +
                        Fmt.Num(m.capability * s.licensingFundsPerDayPerCapability, "#,0") + " funds per day)", UIKit.Toggle);
                    // The record is written only when the toggle actually changes.
                    if (licensed != m.licensed)
                        m.licensed = licensed;
                }
            }

            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            // While a job is unfinished every delete control is disabled, including the confirm
            // buttons, so a pending confirmation cannot complete during training.
            bool blocked = job != null && !job.IsFinished;
            GUI.enabled = !blocked;
            if (confirmDelete == m.id)
            {
                GUILayout.Label("Delete this model? Its training history is kept.", UIKit.Warn);
                if (GUILayout.Button("Delete", UIKit.SmallButton, GUILayout.Width(60)))
                {
                    // Only the model record is removed; c.history is a separate list and keeps its
                    // entries.
                    c.models.Remove(m);
                    selected = null;
                    confirmDelete = null;
                }
                if (GUILayout.Button("Keep", UIKit.SmallButton, GUILayout.Width(50)))
                    confirmDelete = null;
            }
            else if (GUILayout.Button(blocked ? "Delete (cancel training first)" : "Delete model",
                UIKit.SmallButton, GUILayout.Width(blocked ? 200 : 100)))
                confirmDelete = m.id;
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }

        void DrawJob(AICorpScenario sc, AIModelRecord m, TrainingJobRecord job)
        {
            var c = sc.Company;
            // The job carries its own plan, which feeds the hardware and speed lines below.
            var plan = job.plan;
            GUILayout.BeginHorizontal();
            GUILayout.Label(JobStateText(job), UIKit.JobStyle(job.state), GUILayout.Width(330));
            GUILayout.FlexibleSpace();
            // Resume appears only for a user pause. Running and Waiting jobs both show Pause.
            if (job.state == JobState.Paused)
            {
                if (GUILayout.Button("Resume", UIKit.Button, GUILayout.Width(90)))
                    TrainingService.Resume(c, job);
            }
            else if (GUILayout.Button("Pause", UIKit.Button, GUILayout.Width(90)))
                TrainingService.Pause(c, job);
            // Cancelling takes two clicks; the first stores the job id, and "No" clears it.
            if (confirmCancel == job.id)
            {
                if (GUILayout.Button("Confirm cancel", UIKit.Button, GUILayout.Width(120)))
                {
                    TrainingService.Cancel(c, job);
                    confirmCancel = null;
                }
                if (GUILayout.Button("No", UIKit.Button, GUILayout.Width(50)))
                    confirmCancel = null;
            }
            else if (GUILayout.Button("Cancel training", UIKit.Button, GUILayout.Width(130)))
                confirmCancel = job.id;
            GUILayout.EndHorizontal();

            // This bar shows the current job's Progress, whereas the list row shows the model's
            // trainingProgress.
            UIKit.ProgressBar(job.Progress, ProgressColor(m), Fmt.Pct(job.Progress, "0.##"), 20);

            UIKit.Stat("Tokens processed", Fmt.Count(job.tokensDone) + " / " + Fmt.Count(job.tokensTotal), 160);
            // Same remaining-time rule as the list: only a running job with a positive rate gets
            // an estimate.
            bool running = job.state == JobState.Running && job.tokensPerSecond > 0;
            UIKit.Stat("Remaining time", running
                ? Fmt.Duration((job.tokensTotal - job.tokensDone) / job.tokensPerSecond) : "— (not running)", 160);
            // The text from Describe has "cluster of " removed, because this line already adds its
            // own "Cluster of " prefix.
            UIKit.Stat("Location", (job.targetMode == JobTargetMode.Cluster ? "Cluster of " : "Datacentre ") +
                LocationPicker.Describe(c, job.targetMode, job.targetId).Replace("cluster of ", ""), 160);
            // Datacentre, hardware, layout, speed and warning lines appear only when the job has a
            // feasible plan.
            if (plan != null && plan.feasible)
            {
                UIKit.Stat("Datacentres in use", string.Join(", ", plan.datacentres.Select(d => d.name).ToArray()), 160);
                UIKit.Stat("Current hardware", plan.hardwareSummary + " (" + plan.gpuCount + " GPUs)", 160);
                UIKit.Stat("Layout", plan.layout, 160);
                UIKit.Stat("Training speed", Fmt.Count(job.tokensPerSecond) + " tokens/s • " +
                    Fmt.TFlops(plan.effectiveTFlops) + " effective • utilisation " + Fmt.Pct(plan.utilisation, "0"), 160);
                foreach (var warning in plan.warnings)
                    UIKit.Warning(warning);
            }
            if (job.state == JobState.Waiting)
                UIKit.Error("Paused automatically: " + job.waitReason + " It resumes by itself once resources are available.");
            UIKit.Stat("Running time", Fmt.Duration(job.activeSeconds) + " (started " + Fmt.Date(job.startUT) + ")", 160);
            // The penalty line appears only after at least one shutdown penalty.
            if (job.penaltyCount > 0)
                UIKit.Stat("Shutdown penalties", job.penaltyCount + " (" + Fmt.Count(job.penaltyTokensLost) +
                    " tokens of progress lost)", UIKit.Bad, 160);

            DrawLog(job);
        }

        void DrawLog(TrainingJobRecord job)
        {
            // With no events, neither the heading nor the scroll area is drawn.
            if (job.events.Count == 0) return;
            GUILayout.Label("Job log", UIKit.Bold);
            // Height is 22 px per event plus 6, capped at 110: 3 events give 72 px, and 5 or more
            // hit the cap. The one scroll position is shared by every log shown.
            logScroll = GUILayout.BeginScrollView(logScroll, GUILayout.Height(Mathf.Min(110, 22 * job.events.Count + 6)));
            // Walks the events list backwards, so the last entry is drawn first.
            for (int i = job.events.Count - 1; i >= 0; i--)
            {
                var ev = job.events[i];
                GUILayout.Label(Fmt.Date(ev.ut) + "  " + ev.text, ev.warning ? UIKit.Warn : UIKit.Small);
            }
            GUILayout.EndScrollView();
        }

        static string JobStateText(TrainingJobRecord job)
        {
            switch (job.state)
            {
                case JobState.Running: return "TRAINING";
                case JobState.Waiting: return "PAUSED — waiting for resources";
                case JobState.Paused: return "PAUSED by you";
                case JobState.Completed: return "COMPLETED";
            }
            // Cancelled and any other state fall through to this text.
            return "CANCELLED";
        }

        // Start / restart training for a designed, trained or cancelled model.
        void DrawStartPanel(AICorpScenario sc, AIModelRecord m, TrainingJobRecord lastJob)
        {
            var c = sc.Company;
            var s = sc.Settings;
            if (lastJob != null) DrawLog(lastJob);
            // The heading tells the player whether this run starts from zero again or is the
            // model's first run.
            GUILayout.Label(m.status == ModelStatus.Trained ? "Train again from scratch on:"
                : m.status == ModelStatus.Cancelled ? "Restart training (from 0%) on:" : "Train on:", UIKit.Bold);
            detailPicker.Draw(c);

            // Prefixing the model id forces a fresh preview when switching between models with
            // identical settings.
            string key = m.id + Key(m, detailPicker);
            if (detailPlan == null || key != detailKey || Time.realtimeSinceStartup - detailAt > 0.5f)
            {
                detailPlan = detailPicker.id != null
                    ? TrainingService.Preview(c, m, detailPicker.mode, detailPicker.id, s)
                    : null;
                detailKey = key;
                detailAt = Time.realtimeSinceStartup;
            }
            PlanView.Draw(detailPlan, m, s, true);

            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            // Unlike the designer, this panel does not call Validate; the button only needs a
            // feasible plan.
            GUI.enabled = detailPlan != null && detailPlan.feasible;
            if (GUILayout.Button("Start training", UIKit.Button, GUILayout.Width(160)))
            {
                string error;
                // On success the model remains selected, and the next frame switches its panel to
                // job controls.
                if (TrainingService.Start(c, m, detailPicker.mode, detailPicker.id, s, out error) == null)
                    Say("Could not start training: " + error, true);
                else
                    Say("Training of '" + m.name + "' started.", false);
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
        }

        void DrawHistory(CompanyState c)
        {
            GUILayout.Space(4);
            // The toggle button shows the history count even while the list is collapsed.
            if (GUILayout.Button((showHistory ? "▼ " : "► ") + "Training history (" + c.history.Count + ")", UIKit.SmallButton, GUILayout.Width(220)))
                showHistory = !showHistory;
            if (!showHistory) return;
            if (c.history.Count == 0)
            {
                GUILayout.Label("No training runs yet.", UIKit.Muted);
                return;
            }
            // Runs are listed with the newest start time first.
            foreach (var h in c.history.OrderByDescending(x => x.startUT))
            {
                GUILayout.BeginVertical(UIKit.Box);
                GUILayout.BeginHorizontal();
                GUILayout.Label(h.modelName, UIKit.Bold, GUILayout.Width(200));
                // History stores sizes in billions, so they are multiplied by 1e9 before
                // Fmt.Count, as in the designer.
                GUILayout.Label(Fmt.Count(h.parametersB * 1e9) + " params • " + Fmt.Count(h.tokensB * 1e9) +
                    " tokens • " + h.precisionId + " • " + HardwareCatalogue.GetArchitecture(h.architectureId).displayName,
                    UIKit.Small, GUILayout.Width(380));
                GUILayout.FlexibleSpace();
                // Completed is drawn as good and Cancelled as bad. Any other outcome reads "In
                // progress" in the warning style.
                GUILayout.Label(h.outcome == TrainingOutcome.Completed ? "Completed"
                    : h.outcome == TrainingOutcome.Cancelled ? "Interrupted (cancelled)" : "In progress",
                    h.outcome == TrainingOutcome.Completed ? UIKit.Good : h.outcome == TrainingOutcome.Cancelled ? UIKit.Bad : UIKit.Warn);
                GUILayout.EndHorizontal();
                // Empty hardware or datacentre data shows "-" rather than a blank.
                GUILayout.Label("Hardware: " + (string.IsNullOrEmpty(h.hardwareSummary) ? "-" : h.hardwareSummary) +
                    " (max " + h.maxGpuCount + " GPUs) • Datacentres: " +
                    (h.datacentres.Count == 0 ? "-" : string.Join(", ", h.datacentres.ToArray())), UIKit.Small);
                // An end time is shown only when endUT is positive, which marks a run that has
                // ended.
                GUILayout.Label("Started " + Fmt.Date(h.startUT) + (h.endUT > 0 ? " • ended " + Fmt.Date(h.endUT) : "") +
                    " • training time " + Fmt.Duration(h.activeSeconds) + " • completion " + Fmt.Pct(h.progress, "0.##") +
                    " • success: " + (h.Success ? "yes" : "no") + (h.penaltyCount > 0 ? " • shutdown penalties: " + h.penaltyCount : ""), UIKit.Small);
                // Each recorded interruption gets its own indented warning line.
                foreach (var interruption in h.interruptions)
                    GUILayout.Label("   " + interruption, UIKit.Warn);
                GUILayout.EndVertical();
            }
        }
    }
}
