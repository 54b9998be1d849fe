/*
 * Runs each training job against datacentre hardware. Start validates the model, previews a plan,
 * charges for the dataset, creates the job and its history record, then calls Update. Update is
 * the central pass: it clears all hardware assignments, walks unfinished jobs from earliest start,
 * adds progress at the previous throughput, and re-plans each job onto running hardware that no
 * earlier job in the same pass has claimed. It compares the datacentres and hardware a job used
 * last pass with the new plan, which is how it finds shutdowns and applies the progress penalty.
 * The static flags updating and pendingUpdate block re-entrant passes and let a pass be deferred
 * until the world is ready.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace KSPAICorp
{
    /// <summary>
    /// Owns the training jobs: starts them, simulates progress, re-plans around hardware
    /// that dies and applies the partial-progress penalty when a rack shuts down.
    /// </summary>
    public static class TrainingService
    {
        /// <summary>
        /// Pause, Resume and Cancel read the current settings through this; NotifyShutdown also
        /// checks it for null.
        /// </summary>
        private static AICorpScenario Sc { get { return AICorpScenario.Instance; } }

        /// <summary>
        /// Builds a plan without changing any state. Hardware in the plans of other running jobs
        /// counts as taken; ignoreJobId leaves one job out of that set, so its own hardware counts
        /// as free.
        /// </summary>
        public static TrainingPlan Preview(CompanyState c, AIModelRecord m, JobTargetMode mode, string targetId,
            AICorpSettings s, string ignoreJobId = null)
        {
            var taken = new HashSet<HardwareRecord>();
            foreach (var j in c.trainingJobs)
                if (j.id != ignoreJobId && j.state == JobState.Running && j.plan != null)
                    foreach (var g in j.plan.used)
                        taken.Add(g.hw);

            // No known datacentres are passed, so a cluster target with no cluster behind it gets
            // no fallback here.
            var targets = TargetDatacentres(c, mode, targetId, null);
            var owner = new Dictionary<HardwareRecord, DatacentreRecord>();
            var candidates = Candidates(targets, taken, owner);
            // The owner map only holds the candidates collected just above, so the planner may
            // only ask about those.
            Func<HardwareRecord, DatacentreRecord> ownerOf = h => owner[h];
            Func<IList<DatacentreRecord>, LinkInfo> linkFor = x => TrainingSimulator.LinkFor(x, s);

            // A preview always plans the model's full token count, because a new job starts from
            // zero.
            var plan = TrainingSimulator.Plan(m, candidates, ownerOf, linkFor, s, m.Tokens);
            // With no targets, the message depends on whether the target id matches any
            // datacentre.
            if (!plan.feasible && targets.Count == 0)
            {
                var dc = c.FindDatacentre(targetId);
                plan.blocker = dc == null
                    ? "Choose a datacentre or cluster to train on."
                    : "Datacentre '" + dc.name + "' is offline (" + dc.StatusText + ").";
            }
            else if (!plan.feasible && candidates.Count == 0 && targets.Count > 0)
            {
                // Tells the two empty-candidate cases apart: the hardware runs but other jobs hold
                // it, or nothing is running at all.
                bool busy = targets.Any(d => d.RunningHardware.Any(h => taken.Contains(h)));
                plan.blocker = busy
                    ? "All running hardware at this location is busy with other training jobs."
                    : "No running hardware at this location (switched off, overheated or waiting for a manual restart).";
            }
            return plan;
        }

        /// <summary>
        /// Steps run in order: validate, refuse a second unfinished job for the same model,
        /// preview, charge, create. The charge comes after the feasibility check, so an impossible
        /// plan costs nothing. On any failure the method returns null with error set.
        /// </summary>
        public static TrainingJobRecord Start(CompanyState c, AIModelRecord m, JobTargetMode mode,
            string targetId, AICorpSettings s, out string error)
        {
            error = TrainingSimulator.Validate(m);
            if (error != null) return null;

            if (c.trainingJobs.Any(j => j.modelId == m.id && !j.IsFinished))
            {
                error = "This model already has a training job.";
                return null;
            }

            var preview = Preview(c, m, mode, targetId, s, null);
            if (!preview.feasible) { error = preview.blocker; return null; }

            double cost = FinanceService.TrainingDataCost(m, s);
            if (!FinanceService.TryCharge(c, cost, "Training data for '" + m.name + "'"))
            {
                error = "Not enough funds: the training dataset for " + Fmt.Count(m.Tokens) +
                        " tokens costs " + Fmt.Num(cost, "#,0") + " funds.";
                return null;
            }

            // Times are game universal time, so progress moves with time warp.
            double now = Planetarium.GetUniversalTime();
            var job = new TrainingJobRecord
            {
                id = Guid.NewGuid().ToString("N"), modelId = m.id, targetMode = mode, targetId = targetId,
                state = JobState.Running, startUT = now, lastUpdateUT = now,
                tokensTotal = m.Tokens, fundsSpent = FinanceService.UsesFunds ? cost : 0
            };
            var targetDc = c.FindDatacentre(targetId);
            var history = new TrainingHistoryRecord
            {
                id = Guid.NewGuid().ToString("N"), jobId = job.id, modelId = m.id, modelName = m.name,
                parametersB = m.parametersB, tokensB = m.tokensB, precisionId = m.precisionId,
                architectureId = m.architectureId, startUT = now
            };
            // Finalise, ApplyPenalty and UpdateHistory reach the history record through this id.
            job.historyId = history.id;
            job.Log(now, "Training started on " + (mode == JobTargetMode.Cluster ? "the cluster of '" : "'") +
                (targetDc != null ? targetDc.name : "?") + "' — " + preview.hardwareSummary + "; " +
                preview.layout + ". Estimated time " + Fmt.Duration(preview.etaSeconds) + ".", false);

            c.trainingJobs.Add(job);
            c.history.Add(history);
            m.currentJobId = job.id;
            m.status = ModelStatus.Training;
            m.trainingProgress = 0;

            AICorpLog.Info("Training started: '" + m.name + "' " + Fmt.Count(m.Parameters) + " params, " +
                Fmt.Count(m.Tokens) + " tokens, " + m.precisionId + ", " + preview.hardwareSummary +
                ", " + Fmt.Num(preview.tokensPerSecond, "0") + " tok/s, ETA " +
                Fmt.Duration(preview.etaSeconds));
            // The job's throughput, hardware claims and contributing sets come from this pass, not
            // from the preview.
            Update(c, s);
            return job;
        }

        /// <summary>
        /// A manual pause is private to the job: it stops contributing and its throughput
        /// drops to zero, while the progress reached so far is kept.
        /// </summary>
        public static void Pause(CompanyState c, TrainingJobRecord job)
        {
            if (job == null || job.IsFinished || job.state == JobState.Paused) return;
            // This first pass adds the progress made at the old throughput up to now, before the
            // job is frozen. A job that this pass completes stays completed.
            Update(c, Sc.Settings);
            if (job.IsFinished) return;

            job.state = JobState.Paused;
            // Clearing the contributing sets before the next pass means the hardware leaving is
            // not seen as a shutdown, so pausing costs no progress.
            job.contributing.Clear();
            job.contributingHw.Clear();
            job.tokensPerSecond = 0;
            job.Log(Planetarium.GetUniversalTime(), "Paused by the player at " +
                Fmt.Pct(job.Progress, "0.#") + ".", false);

            // Re-plans so the hardware this job held can go to other jobs.
            Update(c, Sc.Settings);
        }

        public static void Resume(CompanyState c, TrainingJobRecord job)
        {
            if (job == null || job.state != JobState.Paused) return;
            // Progress counts from this moment; throughput and hardware come from the pass below,
            // and until then the rate stays zero.
            job.state = JobState.Running;
            job.lastUpdateUT = Planetarium.GetUniversalTime();
            job.Log(job.lastUpdateUT, "Resumed by the player.", false);
            Update(c, Sc.Settings);
        }

        public static void Cancel(CompanyState c, TrainingJobRecord job)
        {
            if (job == null || job.IsFinished) return;
            // Adds the progress reached up to now, so the model keeps the real partial progress. A
            // job that this pass completes stays completed.
            Update(c, Sc.Settings);
            if (job.IsFinished) return;

            double now = Planetarium.GetUniversalTime();
            job.state = JobState.Cancelled;
            job.completedUT = now;
            // As with Pause, the emptied sets keep the next pass from charging a shutdown penalty.
            job.contributing.Clear();
            job.contributingHw.Clear();
            job.tokensPerSecond = 0;
            job.Log(now, "Cancelled by the player at " + Fmt.Pct(job.Progress, "0.#") + ".", true);

            var m = c.FindModel(job.modelId);
            if (m != null) { m.status = ModelStatus.Cancelled; m.trainingProgress = job.Progress; }
            Finalise(c, job, TrainingOutcome.Cancelled, now);
            // Re-plans the remaining jobs, so they can use the hardware released here.
            Update(c, Sc.Settings);
        }

        // ---- hardware events ----

        /// <summary>Called whenever a datacentre changes state. Triggers an immediate re-plan.</summary>
        public static void NotifyShutdown(DatacentreRecord dc, string reason)
        {
            var scenario = Sc;
            if (scenario == null || scenario.Company == null || dc == null) return;

            // The reason and time are stored on the datacentre before any re-plan reads its state.
            dc.lastShutdownReason = reason;
            dc.lastShutdownUT = Planetarium.GetUniversalTime();
            NetworkService.MarkDirty();
            // The network is refreshed first, so the re-plan sees current cluster membership and
            // links.
            NetworkService.Update(scenario.Company, scenario.Settings, true);

            // Until the world is ready the re-plan is deferred and picked up later.
            if (!scenario.WorldReady) { pendingUpdate = true; return; }

            Update(scenario.Company, scenario.Settings);
        }

        /// <summary>
        /// Set when a re-plan is deferred; each Update clears it. Outside code reads it through
        /// HasPendingUpdate.
        /// </summary>
        private static bool pendingUpdate;
        public static bool HasPendingUpdate { get { return pendingUpdate; } }

        /// <summary>Why a datacentre stops compute right now, or null while it still computes.</summary>
        public static string ShutdownReason(DatacentreRecord dc)
        {
            // A non-null result marks a departure as a shutdown, which costs progress; null means
            // it just left the job. A merged datacentre returns null, so it never counts as a
            // shutdown.
            if (dc == null) return "was removed";
            switch (dc.lifecycle)
            {
                case DatacentreLifecycle.Destroyed: return "was destroyed";
                case DatacentreLifecycle.Recovered: return "was recovered";
                case DatacentreLifecycle.Merged: return null;
            }
            if (!dc.switchedOn) return "was switched off";
            if (!dc.hasPower) return "lost power";
            var live = dc.hardware.Where(h => h.present).ToList();
            // Hardware only decides the result when every present unit is off. One running unit,
            // or no present units, gives null. So does all units off with none overheated or
            // without power, for example switched off by hand.
            if (live.Count > 0 && !live.Any(h => h.IsOn))
            {
                if (live.Any(h => h.state == HardwarePowerState.Overheated)) return "overheated (thermal shutdown)";
                if (live.Any(h => h.state == HardwarePowerState.PowerLoss)) return "lost power";
            }
            return null;
        }

        // ---- simulation ----

        private static bool updating;
        /// <summary>
        /// Entry point for every re-plan. A call made while a pass is running returns at once. An
        /// exception is logged and swallowed, and the finally block clears the guard so later
        /// passes still run.
        /// </summary>
        public static void Update(CompanyState c, AICorpSettings s)
        {
            if (c == null) return;

            // Hardware events during a re-plan reach back in and re-enter; a re-entrant
            // pass is skipped.
            if (updating) return;
            updating = true;
            pendingUpdate = false;
            try { UpdateInternal(c, s, Planetarium.GetUniversalTime()); }
            catch (Exception ex) { AICorpLog.Exception("Training update failed", ex); }
            finally { updating = false; }
        }

        /// <summary>
        /// Each pass works in the same order for every job: add progress, check completion, skip
        /// paused jobs, plan, find departures and penalties, claim hardware, then update the state
        /// and the linked records.
        /// </summary>
        private static void UpdateInternal(CompanyState c, AICorpSettings s, double ut)
        {
            // Rebuild the per-datacentre assignment lists from scratch.
            foreach (var dc in c.datacentres)
            {
                // Assignments are rebuilt from nothing, so hardware of finished or cancelled jobs
                // never keeps a stale job id or load.
                dc.activeJobIds.Clear();
                foreach (var hw in dc.hardware) { hw.jobId = null; hw.load = 0; }
            }

            var taken = new HashSet<HardwareRecord>();
            Func<IList<DatacentreRecord>, LinkInfo> linkFor = x => TrainingSimulator.LinkFor(x, s);
            // Earlier-started jobs plan first and claim hardware through taken, so a later job
            // only gets what is left. The loop runs over a copy of the list.
            foreach (var job in c.trainingJobs.OrderBy(j => j.startUT).ToList())
            {
                if (job.IsFinished) continue;
                var model = c.FindModel(job.modelId);
                if (model == null)
                {
                    job.state = JobState.Cancelled;
                    job.completedUT = ut;
                    job.Log(ut, "Cancelled: the model no longer exists.", true);
                    Finalise(c, job, TrainingOutcome.Cancelled, ut);
                    continue;
                }

                // A negative gap becomes 0. A gap over 1e10 seconds is treated as a jump and adds
                // no progress at all.
                double dt = Math.Max(0, ut - job.lastUpdateUT);
                if (dt > 1e10) dt = 0; // wall-clock jump (load/save)
                job.lastUpdateUT = ut;

                // Progress uses the rate from the previous pass for the whole gap. Example: total
                // 1e9, done 9e8, rate 1e6 tok/s, dt 200 s: toFinish is 100 s, so the job finishes
                // at ut-100 and gains 100 active seconds, not 200.
                if (job.state == JobState.Running && job.tokensPerSecond > 0 && dt > 0)
                {
                    double toFinish = (job.tokensTotal - job.tokensDone) / job.tokensPerSecond;
                    if (toFinish <= dt)
                    {
                        job.tokensDone = job.tokensTotal;
                        job.activeSeconds += toFinish;
                        Complete(c, job, model, ut - dt + toFinish);
                        continue;
                    }
                    job.tokensDone += job.tokensPerSecond * dt;
                    job.activeSeconds += dt;
                }

                // Also finishes a job that already holds all its tokens without progress in this
                // pass. The tokensTotal check keeps a zero-token job from finishing here.
                if (job.tokensDone >= job.tokensTotal && job.tokensTotal > 0)
                { Complete(c, job, model, ut); continue; }

                // Paused: frozen off compute.
                if (job.state == JobState.Paused)
                {
                    job.plan = null;
                    job.tokensPerSecond = 0;
                    job.contributing.Clear();
                    job.contributingHw.Clear();
                    SyncModel(job, model);
                    continue;
                }

                // ---- candidate pool: only running hardware, only in the target ----
                var targets = TargetDatacentres(c, job.targetMode, job.targetId, job.datacentreIds);
                var owner = new Dictionary<HardwareRecord, DatacentreRecord>();
                var candidates = Candidates(targets, taken, owner);
                Func<HardwareRecord, DatacentreRecord> ownerOf = h => owner[h];
                // Only the remaining tokens are planned, so the plan's estimate covers the work
                // still to do.
                var plan = TrainingSimulator.Plan(model, candidates, ownerOf, linkFor, s, job.tokensTotal - job.tokensDone);

                // A plan that fails with candidates present keeps the blocker the planner set.
                if (!plan.feasible)
                {
                    var dc = c.FindDatacentre(job.targetId);
                    if (targets.Count == 0)
                        plan.blocker = dc == null ? "The target datacentre no longer exists."
                                       : "Datacentre '" + dc.name + "' is " + dc.StatusText.ToLowerInvariant() + ".";
                    else if (candidates.Count == 0)
                        plan.blocker = targets.Any(d => d.RunningHardware.Any(taken.Contains))
                            ? "Its hardware is busy with an earlier training job."
                            : "No running hardware (switched off, overheated or waiting for a manual restart).";
                }

                // ---- who is actually contributing right now ----
                var activeControllers = plan.feasible
                    ? new HashSet<string>(plan.datacentres.Select(d => d.controllerId))
                    : new HashSet<string>();
                var activeHw = plan.feasible
                    ? new HashSet<uint>(plan.used.Where(g => g.hw != null).Select(g => g.hw.partPersistentId))
                    : new HashSet<uint>();

                var penaltyReasons = new List<string>();
                var affectedControllers = new HashSet<string>();
                var leavers = new List<string>();

                // Each datacentre that was contributing but is missing from the new plan is
                // removed. With a shutdown cause it adds a penalty reason, otherwise it just left.
                // The loop runs over a copy because it removes entries.
                foreach (var id in job.contributing.ToList())
                {
                    if (activeControllers.Contains(id)) continue;
                    job.contributing.Remove(id);
                    var dc = c.FindDatacentre(id);
                    string hwCause = ShutdownReason(dc);
                    string who = dc != null ? dc.name : id;
                    if (hwCause != null)
                    {
                        penaltyReasons.Add("Datacentre '" + who + "' " + hwCause);
                        affectedControllers.Add(id);
                    }
                    else leavers.Add(id);
                }
                // Hardware that tripped while its datacentre is still online counts as a shutdown too.
                foreach (var pid in job.contributingHw.ToList())
                {
                    if (activeHw.Contains(pid)) continue;
                    DatacentreRecord hwOwner;
                    var hw = FindHardware(c, pid, out hwOwner);
                    // Tripped hardware counts once per controller. A datacentre already penalised
                    // above adds no second reason, and hardware that cannot be found or did not
                    // trip adds nothing.
                    if (hw != null && hw.IsTripped && hwOwner != null && !affectedControllers.Contains(hwOwner.controllerId))
                    {
                        penaltyReasons.Add("'" + hw.Title + "' in datacentre '" + hwOwner.name + "' " +
                            (hw.state == HardwarePowerState.Overheated ? "overheated (thermal shutdown)" : "lost power"));
                        affectedControllers.Add(hwOwner.controllerId);
                    }
                }
                foreach (var id in leavers)
                {
                    // A leaver whose hardware tripped is already in the penalty, so it gets no
                    // leave entry.
                    if (affectedControllers.Contains(id)) continue;
                    var dc = c.FindDatacentre(id);
                    job.Log(ut, "Datacentre '" + (dc != null ? dc.name : id) + "' left the job (" +
                        LeaveReason(dc) + "). Resources recalculated.", true);
                }

                // The current plan's hardware becomes the baseline for the next pass's comparison.
                job.contributingHw.Clear();
                foreach (var pid in activeHw) job.contributingHw.Add(pid);

                // Any number of causes give one penalty per pass, with the reasons joined into one
                // message.
                if (penaltyReasons.Count > 0)
                    ApplyPenalty(c, job, model, string.Join("; ", penaltyReasons.ToArray()), ut, s);

                foreach (var id in activeControllers)
                {
                    // Add is true only for a datacentre new to the set. The message is skipped
                    // while the job has no more than one event, so the first assignment after the
                    // start entry is not logged again.
                    if (job.contributing.Add(id) && job.events.Count > 1)
                    {
                        var dc = c.FindDatacentre(id);
                        job.Log(ut, "Datacentre '" + (dc != null ? dc.name : id) + "' is contributing compute.", false);
                    }
                    // This list only grows. It keeps every datacentre the job has used, for the
                    // fallback in TargetDatacentres.
                    if (!job.datacentreIds.Contains(id)) job.datacentreIds.Add(id);
                }
                job.plan = plan;

                if (plan.feasible)
                {
                    // Only a Waiting job starts again on its own; a Paused job never reaches this
                    // point.
                    if (job.state == JobState.Waiting)
                    {
                        job.state = JobState.Running;
                        job.waitReason = "";
                        job.Log(ut, "Resumed automatically: " + plan.hardwareSummary + ".", false);
                        Message("Training of '" + model.name + "' resumed.", false);
                    }
                    job.tokensPerSecond = plan.tokensPerSecond;
                    foreach (var g in plan.used)
                    {
                        // Claiming the units in taken keeps later jobs in this pass off them. Each
                        // unit's load is the plan's utilisation.
                        taken.Add(g.hw);
                        g.hw.jobId = job.id;
                        g.hw.load = plan.utilisation;
                    }
                    foreach (var d in plan.datacentres) if (!d.activeJobIds.Contains(job.id)) d.activeJobIds.Add(job.id);
                }
                else
                {
                    // Zero throughput means the next pass adds no progress. A Running job becomes
                    // Waiting; a Waiting job stays waiting with the new reason.
                    job.tokensPerSecond = 0;
                    if (job.state == JobState.Running)
                    {
                        job.state = JobState.Waiting;
                        job.Log(ut, "Paused automatically: " + plan.blocker, true);
                        Message("Training of '" + model.name + "' paused: " + plan.blocker, true);
                    }
                    job.waitReason = plan.blocker;
                }

                SyncModel(job, model);
                UpdateHistory(c, job, plan);
            }

            // GPU load summary per datacentre (concise UI).
            foreach (var dc in c.datacentres)
            {
                var on = dc.hardware.Where(h => h.IsOn).ToList();
                // The average covers every unit that is on, including idle ones at load 0.
                // Example: four units on, two at 0.9 and two unassigned, gives 0.45.
                dc.gpuLoad = on.Count == 0 ? 0 : on.Average(h => h.load);
            }
        }

        /// <summary>
        /// Checks run in order, and the first match gives the text. The range text needs every link
        /// to be down and at least one out of range; if none is out of range, the checks go on.
        /// </summary>
        private static string LeaveReason(DatacentreRecord dc)
        {
            if (dc == null) return "removed";
            if (!dc.hasConnector || !dc.connectorEnabled) return "no active Datacentre Connector";
            var links = NetworkService.LinksFor(dc).ToList();
            if (links.Count > 0 && links.All(l => l.status != LinkStatus.InRange))
                if (links.Any(l => l.status == LinkStatus.OutOfRange)) return "now out of network range of the other datacentres";
            // An unclustered or still-online datacentre gets the general text; otherwise its own
            // status text.
            if (dc.clusterId < 0 || dc.IsOnline) return "disconnected from the cluster or its hardware was reassigned/switched off";
            return dc.StatusText;
        }

        /// <summary>
        /// Searches all datacentres in order and returns the first unit with a matching id, with
        /// its datacentre through owner. If none matches, both are null.
        /// </summary>
        private static HardwareRecord FindHardware(CompanyState c, uint pid, out DatacentreRecord owner)
        {
            foreach (var dc in c.datacentres)
                foreach (var h in dc.hardware)
                    if (h.partPersistentId == pid) { owner = dc; return h; }
            owner = null;
            return null;
        }

        private static void ApplyPenalty(CompanyState c, TrainingJobRecord job, AIModelRecord model,
            string cause, double ut, AICorpSettings s)
        {
            // The fraction is clamped to [0,1] and taken from the tokens done, not the total.
            // Example: fraction 0.1 with 4e8 tokens done removes 4e7, leaving 3.6e8. Penalties
            // compound: two 10% penalties leave 81% of the earlier progress.
            double frac = Math.Max(0, Math.Min(1, s.shutdownPenaltyFraction));
            double before = job.Progress;
            double lost = job.tokensDone * frac;
            job.tokensDone -= lost;
            job.penaltyCount++;
            job.penaltyTokensLost += lost;

            string msg = cause + ": training lost " + Fmt.Pct(frac, "0.#") + " of its progress (" +
                Fmt.Pct(before, "0.##") + " → " + Fmt.Pct(job.Progress, "0.##") + ").";
            job.Log(ut, msg, true);

            var h = c.FindHistory(job.historyId);
            if (h != null) { h.interruptions.Add(Fmt.Date(ut) + ": " + msg); h.penaltyCount = job.penaltyCount; }

            AICorpLog.Info("Shutdown penalty on '" + model.name + "': " + msg);
            Message("'" + model.name + "': " + msg, true);
        }

        /// <summary>
        /// completedUT can lie inside the last gap when the job finished partway through it.
        /// </summary>
        private static void Complete(CompanyState c, TrainingJobRecord job, AIModelRecord model, double completedUT)
        {
            job.state = JobState.Completed;
            job.completedUT = completedUT;
            job.tokensPerSecond = 0;
            job.contributing.Clear();
            job.contributingHw.Clear();
            job.Log(completedUT, "Training complete!", false);

            model.status = ModelStatus.Trained;
            model.trainingProgress = 1;
            model.completedUT = completedUT;
            // Capability is computed for a full run, progress 1.
            model.capability = TrainingSimulator.Capability(model, 1);

            Finalise(c, job, TrainingOutcome.Completed, completedUT);
            AICorpLog.Info("Training complete: '" + model.name + "', capability " + Fmt.Num(model.capability, "0.0"));
            Message("'" + model.name + "' has finished training! Capability score " +
                Fmt.Num(model.capability, "0.0") + ".", false);
        }

        /// <summary>
        /// Completed, Cancelled and other states leave the model status alone, because Complete and
        /// Cancel set it themselves.
        /// </summary>
        private static void SyncModel(TrainingJobRecord job, AIModelRecord model)
        {
            model.currentJobId = job.id;
            model.trainingProgress = job.Progress;
            switch (job.state)
            {
                case JobState.Running: model.status = ModelStatus.Training; break;
                case JobState.Waiting: model.status = ModelStatus.Waiting; break;
                case JobState.Paused: model.status = ModelStatus.Paused; break;
                default: break;
            }
        }

        private static void UpdateHistory(CompanyState c, TrainingJobRecord job, TrainingPlan plan)
        {
            var h = c.FindHistory(job.historyId);
            if (h == null) return;
            h.progress = job.Progress;
            h.activeSeconds = job.activeSeconds;
            h.penaltyCount = job.penaltyCount;
            if (plan != null && plan.feasible)
            {
                // The summary follows the plan with the most GPUs. It changes only when the GPU
                // count beats the highest so far or no summary exists yet, so a tie keeps the
                // earlier one.
                if (plan.gpuCount > h.maxGpuCount || string.IsNullOrEmpty(h.hardwareSummary))
                {
                    h.maxGpuCount = Math.Max(h.maxGpuCount, plan.gpuCount);
                    h.hardwareSummary = plan.hardwareSummary;
                }
                // Datacentres are stored by name, each only once.
                foreach (var d in plan.datacentres) if (!h.datacentres.Contains(d.name)) h.datacentres.Add(d.name);
            }
        }

        // ---- candidate collection ----

        /// <summary>
        /// Every datacentre a job could train on. <paramref name="known"/> lets a running job
        /// fall back to the cluster of the datacentres it has already trained on.
        /// </summary>
        public static List<DatacentreRecord> TargetDatacentres(CompanyState c, JobTargetMode mode,
            string targetId, IEnumerable<string> known = null)
        {
            var into = new List<DatacentreRecord>();
            var one = c.FindDatacentre(targetId);

            // Datacentre mode returns the target only while it is online, with no fallback.
            if (mode == JobTargetMode.Datacentre)
            {
                if (one != null && one.IsOnline) into.Add(one);
                return into;
            }

            var cluster = one != null ? NetworkService.ClusterOf(one) : null;
            // Without a cluster for the target, the fallback picks, among the clusters of known
            // datacentres, the one whose members have the most running TFlops.
            if (cluster == null && known != null)
                cluster = known.Select(id => NetworkService.ClusterOf(c.FindDatacentre(id))).Where(x => x != null)
                               .OrderByDescending(x => x.members.Sum(mm => mm.RunningTFlops))
                               .FirstOrDefault();
            // Offline cluster members are left out, so the list can be empty even with a cluster.
            if (cluster != null) into.AddRange(cluster.members.Where(d => d.IsOnline));
            return into;
        }

        /// <summary>
        /// Collects running hardware not in taken; a null taken excludes nothing. Also fills owner
        /// for each unit collected, which the planner's owner lookup needs.
        /// </summary>
        private static List<HardwareRecord> Candidates(List<DatacentreRecord> dcs,
            HashSet<HardwareRecord> taken, Dictionary<HardwareRecord, DatacentreRecord> owner)
        {
            var list = new List<HardwareRecord>();
            foreach (var dc in dcs)
                foreach (var hw in dc.RunningHardware)
                    if (taken == null || !taken.Contains(hw)) { list.Add(hw); owner[hw] = dc; }
            return list;
        }

        /// <summary>Close the history record's outcome fields, wherever the job ended.</summary>
        private static void Finalise(CompanyState c, TrainingJobRecord job, TrainingOutcome outcome, double ut)
        {
            // Writes the final outcome, end time, progress, active time and penalty count. Without
            // a history record nothing happens.
            var h = c.FindHistory(job.historyId);
            if (h == null) return;
            h.outcome = outcome; h.endUT = ut; h.progress = job.Progress;
            h.activeSeconds = job.activeSeconds; h.penaltyCount = job.penaltyCount;
        }

        private static void Message(string text, bool warning)
        {
            // Warnings show in orange for 7 seconds, other messages for 5.
            ScreenMessages.PostScreenMessage(warning ? "<color=orange>" + text + "</color>" : text,
                warning ? 7f : 5f, ScreenMessageStyle.UPPER_LEFT);
        }
    }
}
