/*
 * Holds the whole per-save company state and moves money between it and the game's Funds.
 * CompanyState owns the lists of datacentres, models, jobs, history and ledger entries, and saves
 * or loads them as child nodes. FinanceService charges and credits Funds only in career mode and
 * records each movement in the company ledger. Its Tick, called repeatedly, sums every registered
 * revenue source per second and pays out once at least a day has passed since the last payout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace KSPAICorp
{
    /// <summary>
    /// The amount is negative for charges and positive for credits, matching the sign Record
    /// receives from TryCharge and Credit.
    /// </summary>
    public class FinanceTransaction
    {
        public double ut;
        public double amount;
        public string reason;
    }

    /// <summary>The whole company, per save.</summary>
    public class CompanyState
    {
        public string name = "";
        public Color color = new Color(0.25f, 0.6f, 1f);
        public string logoUrl = "";
        public double foundedUT;
        public readonly List<DatacentreRecord> datacentres = new List<DatacentreRecord>();
        public readonly List<AIModelRecord> models = new List<AIModelRecord>();
        public readonly List<TrainingJobRecord> trainingJobs = new List<TrainingJobRecord>();
        public readonly List<TrainingHistoryRecord> history = new List<TrainingHistoryRecord>();
        public readonly List<FinanceTransaction> ledger = new List<FinanceTransaction>();
        public double revenueAccrued;
        /// <summary>
        /// A value of -1 means no payout window has started. Tick then sets the current time as the
        /// baseline instead of paying.
        /// </summary>
        public double lastRevenueUT = -1;
        public double totalSpent;
        public double totalEarned;

        public DatacentreRecord FindDatacentre(string controllerId) { return datacentres.FirstOrDefault(d => d.controllerId == controllerId); }
        public AIModelRecord FindModel(string id) { return models.FirstOrDefault(m => m.id == id); }
        /// <summary>
        /// Returns null at once for a null or empty id. This matters because currentJobId and
        /// historyId default to "".
        /// </summary>
        public TrainingJobRecord FindJob(string id) { return string.IsNullOrEmpty(id) ? null : trainingJobs.FirstOrDefault(j => j.id == id); }
        public TrainingHistoryRecord FindHistory(string id) { return string.IsNullOrEmpty(id) ? null : history.FirstOrDefault(h => h.id == id); }

        public void Save(ConfigNode n)
        {
            CfgUtil.Set(n, "name", name);
            // Stored as six hex digits with no '#' and no alpha. Load adds the '#' back.
            CfgUtil.Set(n, "color", ColorUtility.ToHtmlStringRGB(color));
            CfgUtil.Set(n, "logoUrl", logoUrl);
            CfgUtil.Set(n, "foundedUT", foundedUT);
            CfgUtil.Set(n, "revenueAccrued", revenueAccrued);
            CfgUtil.Set(n, "lastRevenueUT", lastRevenueUT);
            CfgUtil.Set(n, "totalSpent", totalSpent);
            CfgUtil.Set(n, "totalEarned", totalEarned);
            foreach (var d in datacentres) d.Save(n.AddNode("DATACENTRE"));
            foreach (var m in models) m.Save(n.AddNode("MODEL"));
            foreach (var j in trainingJobs) j.Save(n.AddNode("TRAINING_JOB"));
            foreach (var h in history) h.Save(n.AddNode("TRAINING_HISTORY"));
            foreach (var tx in ledger)
            {
                var t = n.AddNode("TRANSACTION");
                CfgUtil.Set(t, "ut", tx.ut);
                CfgUtil.Set(t, "amount", tx.amount);
                CfgUtil.Set(t, "reason", tx.reason);
            }
        }

        public static CompanyState Load(ConfigNode n)
        {
            var c = new CompanyState
            {
                name = CfgUtil.S(n, "name", "AI Corporation"),
                logoUrl = CfgUtil.S(n, "logoUrl", ""),
                foundedUT = CfgUtil.D(n, "foundedUT"),
                revenueAccrued = CfgUtil.D(n, "revenueAccrued"),
                lastRevenueUT = CfgUtil.D(n, "lastRevenueUT", -1),
                totalSpent = CfgUtil.D(n, "totalSpent"),
                totalEarned = CfgUtil.D(n, "totalEarned")
            };
            Color col;
            // If the stored text does not parse, the default blue set at construction is kept.
            if (ColorUtility.TryParseHtmlString("#" + CfgUtil.S(n, "color", "4099FF"), out col)) c.color = col;
            foreach (var d in n.GetNodes("DATACENTRE")) c.datacentres.Add(DatacentreRecord.Load(d));
            foreach (var m in n.GetNodes("MODEL")) c.models.Add(AIModelRecord.Load(m));
            foreach (var j in n.GetNodes("TRAINING_JOB")) c.trainingJobs.Add(TrainingJobRecord.Load(j));
            foreach (var h in n.GetNodes("TRAINING_HISTORY")) c.history.Add(TrainingHistoryRecord.Load(h));
            foreach (var t in n.GetNodes("TRANSACTION"))
                c.ledger.Add(new FinanceTransaction { ut = CfgUtil.D(t, "ut"), amount = CfgUtil.D(t, "amount"), reason = CfgUtil.S(t, "reason", "") });
            return c;
        }
    }

    /// <summary>An income source. Implement this and call FinanceService.Register() to add your own.</summary>
    public interface IRevenueSource
    {
        string Name { get; }
        double FundsPerSecond(CompanyState c, AICorpSettings s);
    }

    public class ModelLicensingRevenue : IRevenueSource
    {
        public string Name { get { return "Model licensing"; } }
        /// <summary>
        /// Sums the capability of licensed models whose status is Trained and turns the per-day
        /// rate into a per-second rate. For example, a total capability of 50 at 10 funds per day
        /// per capability gives 500 per day, which is 500/21600 per second under Kerbin time.
        /// </summary>
        public double FundsPerSecond(CompanyState c, AICorpSettings s)
        {
            if (!s.licensingEnabled) return 0;
            return c.models.Where(m => m.licensed && m.status == ModelStatus.Trained).Sum(m => m.capability)
                * s.licensingFundsPerDayPerCapability / FinanceService.DaySeconds;
        }
    }

    /// <summary>
    /// Single source of truth for company funds. Uses the real KSP Funds economy
    /// (career mode only — science/sandbox companies run for free).
    /// </summary>
    public static class FinanceService
    {
        /// <summary>
        /// This list is static, so it is shared by every company and game loaded in the session.
        /// </summary>
        static readonly List<IRevenueSource> sources = new List<IRevenueSource> { new ModelLicensingRevenue() };

        /// <summary>
        /// Null and sources already in the list are ignored, so registering twice does not double
        /// the income.
        /// </summary>
        public static void Register(IRevenueSource src) { if (src != null && !sources.Contains(src)) sources.Add(src); }
        public static IList<IRevenueSource> Sources { get { return sources; } }

        public static double DaySeconds { get { return GameSettings.KERBIN_TIME ? 6 * 3600.0 : 24 * 3600.0; } } // 6h Kerbal / 24h real

        public static bool UsesFunds
        {
            get { return HighLogic.CurrentGame != null && HighLogic.CurrentGame.Mode == Game.Modes.CAREER && Funding.Instance != null; }
        }
        public static string ModeText
        {
            get
            {
                if (HighLogic.CurrentGame == null) return "-";
                if (HighLogic.CurrentGame.Mode == Game.Modes.CAREER) return "Career — company costs and revenue use your KSP Funds.";
                if (HighLogic.CurrentGame.Mode == Game.Modes.SCIENCE_SANDBOX) return "Science — company purchases are free (no Funds in this mode).";
                return "Sandbox — company purchases are free.";
            }
        }

        /// <summary>
        /// Outside career mode this is infinite, so every Funds comparison passes.
        /// </summary>
        public static double Funds { get { return UsesFunds ? Funding.Instance.Funds : double.PositiveInfinity; } }

        public static double TrainingDataCost(AIModelRecord m, AICorpSettings s)
        {
            return Math.Max(0.0, m.tokensB * s.dataCostPerBillionTokens);
        }

        /// <summary>
        /// An amount of zero or less is always affordable.
        /// </summary>
        public static bool CanAfford(double amount) { return !UsesFunds || amount <= 0 || Funding.Instance.Funds >= amount; }

        /// <summary>
        /// Returns true without charging when Funds are not in use. When Funds are short, it
        /// returns false and changes nothing. Otherwise it deducts the game Funds, then records the
        /// charge and adds to totalSpent.
        /// </summary>
        public static bool TryCharge(CompanyState c, double amount, string reason)
        {
            if (!UsesFunds || amount <= 0) return true;
            if (Funding.Instance.Funds < amount) return false;
            Funding.Instance.AddFunds(-amount, TransactionReasons.None);
            Record(c, -amount, reason);
            c.totalSpent += amount;
            return true;
        }

        public static void Credit(CompanyState c, double amount, string reason)
        {
            if (!UsesFunds || amount <= 0) return;
            Funding.Instance.AddFunds(amount, TransactionReasons.None);
            Record(c, amount, reason);
            c.totalEarned += amount;
        }

        static void Record(CompanyState c, double amount, string reason)
        {
            // Keeps only the newest 100 ledger entries, dropping the oldest first.
            c.ledger.Add(new FinanceTransaction { ut = Planetarium.GetUniversalTime(), amount = amount, reason = reason });
            while (c.ledger.Count > 100) c.ledger.RemoveAt(0);
        }

        public static double IncomePerDay(CompanyState c, AICorpSettings s)
        {
            return UsesFunds ? sources.Sum(x => x.FundsPerSecond(c, s)) * DaySeconds : 0;
        }

        /// <summary>Accrue revenue; pay it out a day at a time.</summary>
        public static void Tick(CompanyState c, AICorpSettings s)
        {
            double now = Planetarium.GetUniversalTime();
            // This branch runs on the first call, and also when time has moved backwards, for
            // example after loading an earlier save. It resets the baseline without paying
            // anything.
            if (c.lastRevenueUT < 0 || now < c.lastRevenueUT) { c.lastRevenueUT = now; return; }
            double dt = now - c.lastRevenueUT;
            if (dt < DaySeconds) return;
            c.lastRevenueUT = now;
            if (!UsesFunds) { c.revenueAccrued = 0; return; }
            // Pays for the whole elapsed span, not just one day. For example, 30000 s at 0.05 per
            // second pays 1500. Math.Round rounds to the nearest whole number, with ties going to
            // the even one. The baseline has already moved, so a total below 1 is not carried
            // forward.
            double amount = sources.Sum(x => x.FundsPerSecond(c, s)) * dt;
            if (amount >= 1.0) Credit(c, Math.Round(amount), "Model licensing revenue (" + Fmt.Duration(dt) + ")");
        }
    }
}
