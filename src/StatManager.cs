/*
 * Keeps a registry of named game statistics, creates each one on first lookup, saves and loads
 * them through a "stats" file under the persistent data path, and turns threshold crossings into
 * achievement updates. A Long stat stores its current value along with its running minimum and
 * maximum. Its Modify method checks the registered limits only when the value moves outside that
 * min..max range, and it reports results through TriggerAchievement or AchievementProgress. Those
 * two calls add entries to m_updates under a monitor lock, and Update sends one entry per frame to
 * the Steam stats interface. Awake must create both collections before Load and the launch counter
 * run.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class StatManager : Singleton<StatManager>
{
    /// <summary>
    /// Base for every stat. It writes only the name, and each subclass calls the base first, so the
    /// name leads every serialized record.
    /// </summary>
    [Serializable]
    public abstract class StatBase : IDataContainer
    {
        /// <summary>
        /// Used as the dictionary key both here and in StatManager; Load and Array rebuild their
        /// dictionaries from this field.
        /// </summary>
        public string m_name;

        public abstract void Reset();

        public virtual void Serialize(DataSerializer s)
        {
            s.WriteSharedString(m_name);
        }

        public virtual void Deserialize(DataSerializer s)
        {
            m_name = s.ReadSharedString();
        }

        /// <summary>
        /// Empty by default; Array overrides it to turn the items read in Deserialize into its
        /// dictionary.
        /// </summary>
        public virtual void AfterDeserialize(DataSerializer s)
        {
        } 

    }

    [Serializable]
    public class Array : StatBase, System.Runtime.Serialization.ISerializable, System.Runtime.Serialization.IDeserializationCallback
    {
        public Dictionary<string, StatBase> m_items;

        public Array()
        {
            m_items = new Dictionary<string, StatBase>();
        }

        /// <summary>
        /// During .NET deserialization the child objects may not be fully populated yet, so they
        /// are parked in m_tempItems and added to the dictionary in OnDeserialization.
        /// </summary>
        protected Array(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            m_items = new Dictionary<string, StatBase>();
            m_name = info.GetString("name");
            m_tempItems = (StatBase[])info.GetValue("items", typeof(StatBase[]));
        }

        void System.Runtime.Serialization.IDeserializationCallback.OnDeserialization(System.Object sender)
        {
            foreach (StatManager.StatBase statBase in m_tempItems)
                m_items.Add(statBase.m_name, statBase);
            m_tempItems = null;
        }

        public override void Serialize(DataSerializer s)
        {
            base.Serialize(s);
            // Flattens the values in dictionary enumeration order; on load the keys come back from
            // each item's own name.
            StatBase[] items = new StatBase[m_items.Count];
            int i = 0;
            foreach (StatBase statBase in m_items.Values)
                items[i++] = statBase;
            s.WriteObjectArray(items);
        }

        public override void Deserialize(DataSerializer s)
        {
            base.Deserialize(s);
            m_tempItems = s.ReadObjectArray<StatBase>();
        }

        public override void AfterDeserialize(DataSerializer s)
        {
            base.AfterDeserialize(s);
            foreach (StatManager.StatBase statBase in m_tempItems)
                m_items.Add(statBase.m_name, statBase);
            m_tempItems = null;
        }

        public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            info.AddValue("name", m_name);
            StatBase[] items = new StatBase[m_items.Count];
            int i = 0;
            foreach (StatBase statBase in m_items.Values)
                items[i++] = statBase;
            info.AddValue("items", items);
        }

        /// <summary>
        /// Holds the children between Deserialize (or the serialization constructor) and
        /// AfterDeserialize (or OnDeserialization); otherwise null.
        /// </summary>
        StatBase[] m_tempItems;

        /// <summary>
        /// For a group "a" with children x and y this gives "a: (x, y)", each child shown by its
        /// own ToString; an empty or null dictionary gives "a: ()".
        /// </summary>
        public override string ToString()
        {
            if (m_items == null || m_items.Count == 0)
                return string.Format("{0}: ()", m_name);
            string s = string.Empty;
            foreach (StatBase statBase in m_items.Values)
            {
                if (s == string.Empty)
                    s = string.Format("{0}: ({1}", m_name, statBase.ToString());
                else
                    s = string.Format("{0}, {1}", s, statBase.ToString());
            }
            return string.Format("{0})", s);
        }

        /// <summary>
        /// Get-or-create: an unknown id gets a new T named after the id. If the id already holds a
        /// different StatBase subtype, the cast on return throws InvalidCastException.
        /// </summary>
        public T Get<T>(string id) where T : StatBase, new()
        {
            StatBase statObject;
            if (!m_items.TryGetValue(id, out statObject))
            {
                statObject = (StatBase)new T();
                statObject.m_name = id;
                m_items.Add(id, statObject);
            }
            return (T)statObject;
        }

        /// <summary>
        /// Resets every child but keeps it in the dictionary.
        /// </summary>
        public override void Reset()
        {
            foreach (StatBase obj in m_items.Values)
                obj.Reset();
        }
    }

    [Serializable]
    public class Long : StatBase
    {
        /// <summary>
        /// One threshold on a Long. m_progress counts the steps reached, and a value equal to
        /// m_steps marks the limit as done so Modify skips it. m_multiplier scales the numbers sent
        /// with progress reports.
        /// </summary>
        public struct AchievementLimit
        {
            public long m_limit; 
            public int m_progress; 
            public string m_name; 
            public int m_steps; 
            public int m_multiplier;

            public AchievementLimit(long limit, string name, int steps, int multiplier)
            {
                m_limit = limit;
                m_progress = 0;
                m_name = name;
                m_steps = steps;
                m_multiplier = multiplier;
            }
        }

        public long m_value;
        public long m_min;
        public long m_max;
        /// <summary>
        /// Serialize writes only value, min and max, so a Long recreated by Load has no limits
        /// until they are added again.
        /// </summary>
        [NonSerialized]
        public AchievementLimit[] m_greaterLimits;
        [NonSerialized]
        public AchievementLimit[] m_lowerLimits;

        public Long()
        {
        } 

        public override void Serialize(DataSerializer s)
        {
            base.Serialize(s);
            s.WriteLong64(m_value);
            s.WriteLong64(m_min);
            s.WriteLong64(m_max);
        }

        public override void Deserialize(DataSerializer s)
        {
            base.Deserialize(s);
            m_value = s.ReadLong64();
            m_min = s.ReadLong64();
            m_max = s.ReadLong64();
        }

        public override void AfterDeserialize(DataSerializer s)
        {
            base.AfterDeserialize(s);
        }

        public override string ToString()
        {
            return string.Format("{0}: last {1}, min {2}, max {3}", m_name, m_value, m_min, m_max);
        }

        /// <summary>
        /// Grows the array by one through a copy, then lowers m_max so that reaching the limit
        /// counts as a new maximum. For example, with m_max 500 and a limit of 100, m_max becomes
        /// 99 and a later Modify to 100 triggers the achievement.
        /// </summary>
        public void AddAtLeastAchievement(long limit, string achievement, int steps, int multiplier)
        {
            if (m_greaterLimits != null)
            {
                AchievementLimit[] temp = new AchievementLimit[m_greaterLimits.Length + 1];
                m_greaterLimits.CopyTo(temp, 0);
                m_greaterLimits = temp;
            }
            else
            {
                m_greaterLimits = new AchievementLimit[1];
            }

            m_greaterLimits[m_greaterLimits.Length - 1] = new AchievementLimit(limit, achievement, steps, multiplier);

            // Move the max below the achievement limit, since if we pass the limit it will make an achievement
            if (m_max >= limit)
                m_max = limit - 1;
        }

        /// <summary>
        /// Mirror of AddAtLeastAchievement for falling values. With m_min 0 and a limit of -10,
        /// m_min becomes -9, so reaching -10 is a new minimum and gets checked.
        /// </summary>
        public void AddAtMostAchievement(long limit, string achievement, int steps, int multiplier)
        {
            if (m_lowerLimits != null)
            {
                AchievementLimit[] temp = new AchievementLimit[m_lowerLimits.Length + 1];
                m_lowerLimits.CopyTo(temp, 0);
                m_lowerLimits = temp;
            }
            else
            {
                m_lowerLimits = new AchievementLimit[1];
            }

            m_lowerLimits[m_lowerLimits.Length - 1] = new AchievementLimit(limit, achievement, steps, multiplier);

            if (m_min <= limit)
                m_min = limit + 1;
        }

        /// <summary>
        /// Sets the value to delta when reset is true and otherwise adds delta, then returns the
        /// new value. Limits are only examined when the value goes above m_max or below m_min, so
        /// values inside the range already seen change nothing else.
        /// </summary>
        public long Modify(bool reset, long delta)
        {
            long lastValue = m_value;
            m_value = reset ? delta : m_value + delta;
            if (m_value > m_max)
            {
                if (m_greaterLimits != null)
                {
                    for (int i = 0; i < m_greaterLimits.Length; i++)
                    {
                        // Limits whose progress equals their steps are finished and are never
                        // reported again.
                        if (m_greaterLimits[i].m_progress != m_greaterLimits[i].m_steps)
                        {
                            if (m_value >= m_greaterLimits[i].m_limit)
                            {
                                m_greaterLimits[i].m_progress = m_greaterLimits[i].m_steps;
                                StatManager.TriggerAchievement(m_greaterLimits[i].m_name);
                            }
                            else
                            {
                                // Partial progress is reported only for a positive limit and value
                                // and for limits split into more than one step.
                                if (m_greaterLimits[i].m_limit > 0 && m_value > 0 && m_greaterLimits[i].m_steps > 1)
                                {
                                    // The product is computed in long before dividing. With limit
                                    // 1000, steps 10 and a value of 350, progress is 3; if the
                                    // previous value was 250, oldProgress is 2, so 3 is stored and
                                    // reported as 3*multiplier of 10*multiplier.
                                    int progress = (int)(m_value * m_greaterLimits[i].m_steps / m_greaterLimits[i].m_limit);
                                    if (progress != m_greaterLimits[i].m_progress)
                                    {
                                        // Compares against the step of the value before this call,
                                        // so a report happens only when this change crosses a step
                                        // boundary.
                                        int oldProgress = (int)(lastValue * m_greaterLimits[i].m_steps / m_greaterLimits[i].m_limit);
                                        if (progress != oldProgress)
                                        {
                                            // Capped at steps-1 because a stored value equal to
                                            // steps is reserved for a completed limit.
                                            m_greaterLimits[i].m_progress = Mathf.Min(progress, m_greaterLimits[i].m_steps - 1);
                                            StatManager.AchievementProgress(m_greaterLimits[i].m_name, progress*m_greaterLimits[i].m_multiplier, m_greaterLimits[i].m_steps*m_greaterLimits[i].m_multiplier);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Raising the maximum means later values at or below it skip all of these checks.
                m_max = m_value;
            }

            if (m_value < m_min)
            {
                if (m_lowerLimits != null)
                {
                    for (int i = 0; i < m_lowerLimits.Length; i++)
                    {
                        if (m_lowerLimits[i].m_progress != m_lowerLimits[i].m_steps)
                        {
                            if (m_value <= m_lowerLimits[i].m_limit)
                            {
                                m_lowerLimits[i].m_progress = m_lowerLimits[i].m_steps;
                                StatManager.TriggerAchievement(m_lowerLimits[i].m_name);
                            }
                            else
                            {
                                if (m_lowerLimits[i].m_limit < 0 && m_value < 0 && m_lowerLimits[i].m_steps > 1)
                                {
                                    // The same step arithmetic on negated values. With limit -100,
                                    // steps 4 and a value of -60, progress is 60*4/100 = 2.
                                    int progress = (int)((-m_value) * m_lowerLimits[i].m_steps / (-m_lowerLimits[i].m_limit));
                                    if (progress != m_lowerLimits[i].m_progress)
                                    {
                                        int oldProgress = (int)((-lastValue) * m_lowerLimits[i].m_steps / (-m_lowerLimits[i].m_limit));
                                        if (progress != oldProgress)
                                        {
                                            m_lowerLimits[i].m_progress = Mathf.Min(progress, m_lowerLimits[i].m_steps - 1);
                                            StatManager.AchievementProgress(m_lowerLimits[i].m_name, progress*m_lowerLimits[i].m_multiplier, m_lowerLimits[i].m_steps*m_lowerLimits[i].m_multiplier);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                m_min = m_value;
            }
            return m_value;
        }

        /// <summary>
        /// Sets the value to 0 through Modify, so min and max still update and limits fire if 0
        /// lies outside the range seen so far.
        /// </summary>
        public override void Reset()
        {
            Modify(true, 0);
        }
    }

    /// <summary>
    /// A queued notification; progress equal to steps means unlock, and anything else is shown as
    /// progress.
    /// </summary>
    public struct AchievementUpdate
    {
        public string name;
        public int progress;
        public int steps;
    }

    /// <summary>
    /// Also serves as the monitor object for Lock and Unlock.
    /// </summary>
    [NonSerialized]
    public Dictionary<string, StatBase> m_stats;
    [NonSerialized]
    public List<AchievementUpdate> m_updates;

    /// <summary>
    /// Same get-or-create rule as Array.Get, applied to the singleton's top-level stats; it does
    /// not take the lock itself.
    /// </summary>
    public static T Get<T>(string id) where T : StatBase, new()
    {
        Dictionary<string, StatBase> stats = Singleton<StatManager>.instance.m_stats;
        StatBase obj;
        if (!stats.TryGetValue(id, out obj))
        {
            obj = (StatBase)new T();
            obj.m_name = id;
            stats.Add(id, obj);
        }
        return (T)obj;
    }

    /// <summary>
    /// Retries TryEnter with GameState.SYNCHRONIZE_TIMEOUT until it succeeds, so it blocks until
    /// the lock is free. Unlock must then be called on the same thread.
    /// </summary>
    public static void Lock()
    {
        while (!System.Threading.Monitor.TryEnter(Singleton<StatManager>.instance.m_stats, GameState.SYNCHRONIZE_TIMEOUT))
        {
        }
    }

    public static void Unlock()
    {
        System.Threading.Monitor.Exit(Singleton<StatManager>.instance.m_stats);
    }

    /// <summary>
    /// The collections must exist before Load fills m_stats and before Get is used.
    /// </summary>
    void Awake()
    {
        m_stats = new Dictionary<string, StatBase>();
        m_updates = new List<AchievementUpdate>();
        Load();
        // Runs after Load so the increment applies to the saved launch count rather than to a
        // fresh zero.
        Get<StatManager.Long>("launches-application").Modify(false, 1);
    }

    /// <summary>
    /// Set by TriggerAchievement and AchievementProgress after they add an entry, so Update skips
    /// locking m_updates when nothing has been queued.
    /// </summary>
    bool m_updatesAdded = false;
    void Update()
    {
        if (m_updatesAdded)
        {
            while (!System.Threading.Monitor.TryEnter(m_updates, GameState.SYNCHRONIZE_TIMEOUT))
            {
            }
            try
            {
                if (Singleton<StatManager>.instance.m_updates.Count != 0)
                {
                    // Only one entry is taken per frame. It is removed before the Ready check, so
                    // while Steam is not ready the entry is dropped without being sent.
                    AchievementUpdate update = Singleton<StatManager>.instance.m_updates[0];
                    Singleton<StatManager>.instance.m_updates.RemoveAt(0);
                    if (Singleton<SteamManager>.instance.Ready)
                    {
                        // A full entry unlocks the achievement and stores the stats; anything less
                        // only shows progress, passed as uint.
                        if (update.progress == update.steps)
                        {
                            AllaNia.Log(LogLevel.Core, "Unlocking achievement: " + update.name);
                            Singleton<SteamManager>.instance.SteamInterface.Stats.SetAchievement(update.name);
                            Singleton<SteamManager>.instance.SteamInterface.Stats.StoreStats();
                        }
                        else
                        {
                            Singleton<SteamManager>.instance.SteamInterface.Stats.IndicateAchievementProgress(update.name, (uint)update.progress, (uint)update.steps);
                        }
                    }
                }
                // The flag clears only once the queue is empty, so the remaining entries go out
                // over the following frames.
                if (Singleton<StatManager>.instance.m_updates.Count == 0)
                {
                    m_updatesAdded = false;
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(Singleton<StatManager>.instance.m_updates);
            }
        }

        if (m_killApplication)
            System.Diagnostics.Process.GetCurrentProcess().Kill();
    }

    /// <summary>
    /// Saves, cancels Unity's quit, and sets m_killApplication so that the next Update ends the
    /// process directly.
    /// </summary>
    void OnApplicationQuit()
    {
        Save();

        m_killApplication = true;
        Application.CancelQuit();
    }

    private bool m_killApplication = false;

    /// <summary>
    /// Reads through CloudManager. A null stream loads nothing and keeps the current stats.
    /// Otherwise the dictionary is cleared and refilled under Lock; an exception is logged and
    /// leaves whatever was added so far. The stream is closed in the outer finally either way.
    /// </summary>
    public static void Load()
    {
        var filepath = Application.persistentDataPath + "/stats";
        AllaNia.Log(LogLevel.Core, "Loading stats from: " + filepath);
        var stream = Singleton<CloudManager>.instance.ReadFile(filepath, 0);
        if (stream != null)
        {
            try
            {
                Lock();
                try
                {
                    Dictionary<string, StatManager.StatBase> stats = Singleton<StatManager>.instance.m_stats;
                    stats.Clear();
                    StatManager.StatBase[] array = DataSerializer.DeserializeArray<StatManager.StatBase>(stream, false, 4096, null);
                    foreach (StatManager.StatBase statBase in array)
                        stats.Add(statBase.m_name, statBase);
                }
                catch (Exception ex)
                {
                    AllaNia.Error(LogLevel.Core, "Loading stats failed: " + ex.Message + "\n" + ex.StackTrace);
                }
                finally
                {
                    Unlock();
                }
            }
            finally
            {
                stream.Close();
            }
        }
    }

    /// <summary>
    /// Copies the stats into an array under Lock and writes it out. On failure the error is logged
    /// and stream.Cancel is called before the outer finally closes the stream.
    /// </summary>
    public static void Save()
    {
        var filepath = Application.persistentDataPath + "/stats";
        AllaNia.Log(LogLevel.Core, "Saving stats to: " + filepath);
        var stream = Singleton<CloudManager>.instance.WriteFile(filepath, true);
        Lock();
        try
        {
            try
            {
                Dictionary<string, StatManager.StatBase> stats = Singleton<StatManager>.instance.m_stats;
                StatManager.StatBase[] array = new StatManager.StatBase[stats.Count];
                int i = 0;
                foreach (StatManager.StatBase obj in stats.Values)
                    array[i++] = obj;

                DataSerializer.SerializeArray<StatManager.StatBase>(stream, false, 4096, 0x00000001U, null, array);
            }
            catch (Exception ex)
            {
                AllaNia.Error(LogLevel.Core, "Saving stats failed: " + ex.Message + "\n" + ex.StackTrace);
                stream.Cancel();
            }
            finally
            {
                Unlock();
            }
        }
        finally
        {
            stream.Close();
        }
    }

    /// <summary>
    /// Queues a 100-of-100 entry, which Update treats as an unlock because progress equals steps.
    /// The flag is set after the lock has been released.
    /// </summary>
    public static void TriggerAchievement(string achievement)
    {
        while (!System.Threading.Monitor.TryEnter(Singleton<StatManager>.instance.m_updates, GameState.SYNCHRONIZE_TIMEOUT))
        {
        }
        try
        {
            StatManager.AchievementUpdate item;
            item.name = achievement;
            item.progress = 100;
            item.steps = 100;
            Singleton<StatManager>.instance.m_updates.Add(item);
        }
        finally
        {
            System.Threading.Monitor.Exit(Singleton<StatManager>.instance.m_updates);
        }

        Singleton<StatManager>.instance.m_updatesAdded = true;
    }

    /// <summary>
    /// Queues a progress entry; if the caller passes progress equal to steps, Update unlocks the
    /// achievement instead of showing progress.
    /// </summary>
    public static void AchievementProgress(string achievement, int progress, int steps)
    {
        while (!System.Threading.Monitor.TryEnter(Singleton<StatManager>.instance.m_updates, GameState.SYNCHRONIZE_TIMEOUT))
        {
        }
        try
        {
            StatManager.AchievementUpdate item;
            item.name = achievement;
            item.progress = progress;
            item.steps = steps;
            Singleton<StatManager>.instance.m_updates.Add(item);
        }
        finally
        {
            System.Threading.Monitor.Exit(Singleton<StatManager>.instance.m_updates);
        }
        
        Singleton<StatManager>.instance.m_updatesAdded = true;
    }
}
