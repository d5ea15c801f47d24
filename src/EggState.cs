/*
 * Keeps unlock progress in memory and on disk: which sites the user has logged into, whether the
 * unlock target was reached, and whether the toast and animation were shown. One lock guards the
 * data; Load reads and repairs the JSON file, the Mark methods change it and write it back through
 * SaveLocked, and unlock callbacks run outside the lock. EggLog appends single-line, size-capped
 * entries and, outside debug mode, hides URLs and message payloads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace ALNOTIX
{
    /// <summary>
    /// DataContractJsonSerializer does not run these initializers when reading, so members missing
    /// from the file come back as 0, null or false; Normalize repairs Version and LoggedIn
    /// afterwards.
    /// </summary>
    [DataContract]
    internal sealed class EggStateData
    {
        [DataMember(Name = "version", Order = 0)]
        public int Version = EggConfig.StateVersion;

        [DataMember(Name = "loggedIn", Order = 1)]
        public List<string> LoggedIn = new List<string>();

        [DataMember(Name = "unlocked", Order = 2)]
        public bool Unlocked = false;

        [DataMember(Name = "unlockToastShown", Order = 3)]
        public bool UnlockToastShown = false;

        [DataMember(Name = "animationWatched", Order = 4)]
        public bool AnimationWatched = false;
    }

    internal sealed class EggProgress
    {
        internal int Count;
        internal int Required;
        internal List<string> LoggedIn;
    }

    internal sealed class EggState
    {
        private readonly string path;
        private readonly object sync = new object();
        private readonly List<Action> unlockCallbacks = new List<Action>();
        private EggStateData data;
        /// <summary>
        /// Set once the unlock is seen, whether loaded or fired, so callbacks run at most once
        /// until the next Load.
        /// </summary>
        private bool unlockEventFired = false;

        /// <summary>
        /// When false, SaveLocked writes nothing and changes stay in memory.
        /// </summary>
        internal bool Persist = true;

        internal EggState() : this(EggConfig.StateFilePath) { }

        internal EggState(string path)
        {
            this.path = string.IsNullOrEmpty(path) ? EggConfig.StateFilePath : path;
            data = CreateInitial();
        }

        internal bool IsUnlocked()
        {
            lock (sync)
            {
                return data.Unlocked;
            }
        }

        internal bool IsWatched()
        {
            lock (sync)
            {
                return data.AnimationWatched;
            }
        }

        internal bool IsUnlockToastShown()
        {
            lock (sync)
            {
                return data.UnlockToastShown;
            }
        }

        /// <summary>
        /// Count is capped by the current target: seven logged ids with a target of 5 report 5 of
        /// 5. LoggedIn is a copy.
        /// </summary>
        internal EggProgress GetProgress()
        {
            lock (sync)
            {
                return new EggProgress
                {
                    Required = EggConfig.ActiveUnlockCount,
                    Count = Math.Min(data.LoggedIn.Count, EggConfig.ActiveUnlockCount),
                    LoggedIn = new List<string>(data.LoggedIn),
                };
            }
        }

        /// <summary>
        /// A read or parse failure is logged and treated like a missing file, resetting progress in
        /// memory; the file is only rewritten on the next save. unlockEventFired copies the loaded
        /// flag so an already unlocked state fires no callbacks.
        /// </summary>
        internal void Load()
        {
            lock (sync)
            {
                EggStateData loaded = null;
                try
                {
                    if (File.Exists(path))
                    {
                        DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(EggStateData));
                        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            loaded = ser.ReadObject(stream) as EggStateData;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log("load failed: " + ex.Message);
                    loaded = null;
                }
                data = loaded ?? CreateInitial();
                Normalize();
                unlockEventFired = data.Unlocked;
                Log("loaded: logged=" + data.LoggedIn.Count + ", unlocked=" + data.Unlocked + ", watched=" + data.AnimationWatched);
            }
        }

        /// <summary>
        /// Returns false for unknown or already recorded ids, which are not resaved. The id that
        /// reaches ActiveUnlockCount sets Unlocked and is saved under the same lock; callbacks run
        /// after the lock is released.
        /// </summary>
        internal bool MarkLoggedIn(string id)
        {
            string eggId = EggConfig.ToEggId(id);
            if (!EggConfig.IsValidAiId(eggId))
            {
                Log("ignored invalid id: " + eggId);
                return false;
            }

            bool newlyUnlocked = false;
            lock (sync)
            {
                if (data.LoggedIn.Contains(eggId)) return false;
                data.LoggedIn.Add(eggId);
                if (data.LoggedIn.Count >= EggConfig.ActiveUnlockCount && !data.Unlocked)
                {
                    data.Unlocked = true;
                    newlyUnlocked = true;
                }
                SaveLocked();
            }

            if (newlyUnlocked) FireUnlock();
            return true;
        }

        internal void MarkWatched()
        {
            lock (sync)
            {
                if (data.AnimationWatched) return;
                data.AnimationWatched = true;
                SaveLocked();
            }
        }

        internal void MarkUnlockToastShown()
        {
            lock (sync)
            {
                if (data.UnlockToastShown) return;
                data.UnlockToastShown = true;
                SaveLocked();
            }
        }

        /// <summary>
        /// When already unlocked the callback runs at once on the calling thread, otherwise it is
        /// queued for FireUnlock; its exceptions are logged, not rethrown.
        /// </summary>
        internal void OnUnlock(Action callback)
        {
            if (callback == null) return;
            bool invokeNow = false;
            lock (sync)
            {
                if (data.Unlocked) invokeNow = true;
                else unlockCallbacks.Add(callback);
            }
            if (invokeNow)
            {
                try { callback(); }
                catch (Exception ex) { Log("unlock callback failed: " + ex.Message); }
            }
        }

        /// <summary>
        /// Copies and clears the queue under the lock, then invokes outside it, so callbacks can
        /// call back into this object; a failing callback does not stop the rest.
        /// </summary>
        private void FireUnlock()
        {
            List<Action> callbacks;
            lock (sync)
            {
                if (unlockEventFired) return;
                unlockEventFired = true;
                callbacks = new List<Action>(unlockCallbacks);
                unlockCallbacks.Clear();
            }

            for (int i = 0; i < callbacks.Count; i++)
            {
                try { callbacks[i](); }
                catch (Exception ex) { Log("unlock callback failed: " + ex.Message); }
            }
            Log("unlock event fired");
        }

        /// <summary>
        /// Needs the lock held and data non-null. Renames legacy keys, drops unknown and duplicate
        /// ids keeping first-seen order, and sets Unlocked when the cleaned list meets the target;
        /// it never clears Unlocked.
        /// </summary>
        private void Normalize()
        {
            if (data.Version <= 0) data.Version = EggConfig.StateVersion;
            if (data.LoggedIn == null) data.LoggedIn = new List<string>();

            List<string> clean = new List<string>();
            for (int i = 0; i < data.LoggedIn.Count; i++)
            {
                string id = EggConfig.ToEggId(data.LoggedIn[i]);
                if (EggConfig.IsValidAiId(id) && !clean.Contains(id))
                {
                    clean.Add(id);
                }
            }
            data.LoggedIn = clean;

            if (data.LoggedIn.Count >= EggConfig.ActiveUnlockCount)
            {
                data.Unlocked = true;
            }
        }

        /// <summary>
        /// Call only while holding sync. Writes path.tmp, then swaps it in with File.Replace
        /// keeping path.bak; if that throws the temp file is copied over instead, and with no
        /// existing file it is moved. Errors are logged and swallowed, so memory can be ahead of
        /// the file.
        /// </summary>
        private void SaveLocked()
        {
            if (!Persist) return;
            try
            {
                string directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                string tmp = path + ".tmp";
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(EggStateData));
                using (FileStream stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    ser.WriteObject(stream, data);
                }

                if (File.Exists(path))
                {
                    try
                    {
                        File.Replace(tmp, path, path + ".bak");
                    }
                    catch
                    {
                        File.Copy(tmp, path, true);
                        File.Delete(tmp);
                    }
                }
                else
                {
                    File.Move(tmp, path);
                }
            }
            catch (Exception ex)
            {
                Log("save failed: " + ex.Message);
            }
        }

        private static EggStateData CreateInitial()
        {
            return new EggStateData
            {
                Version = EggConfig.StateVersion,
                LoggedIn = new List<string>(),
                Unlocked = false,
                UnlockToastShown = false,
                AnimationWatched = false,
            };
        }

        private static void Log(string message)
        {
            EggLog.Write(message);
        }
    }

    internal static class EggLog
    {
        private static string path = EggConfig.ShellLogPath;
        private const long MaxBytes = 1024 * 1024;

        internal static void SetPath(string value)
        {
            path = string.IsNullOrEmpty(value) ? EggConfig.ShellLogPath : value;
        }

        /// <summary>
        /// Never throws; any failure, rotation included, drops the entry. Line breaks become spaces
        /// so each entry stays on one line, and outside debug mode http and https URLs become
        /// &lt;url&gt;. Timestamps are local time of day without a date.
        /// </summary>
        internal static void Write(string message)
        {
            try
            {
                RotateIfNeeded();
                string safe = message ?? "";
                safe = safe.Replace("\r", " ").Replace("\n", " ");
                if (!EggConfig.DebugEnabled)
                {
                    safe = System.Text.RegularExpressions.Regex.Replace(safe, @"https?://\S+", "<url>");
                }
                File.AppendAllText(path, DateTime.Now.ToString("HH:mm:ss.fff") + " [egg] " + safe + Environment.NewLine);
            }
            catch { }
        }

        internal static void WriteUrl(string tag, string url)
        {
            string safe = url ?? string.Empty;
            if (!EggConfig.DebugEnabled)
            {
                safe = EggConfig.HostOf(safe);
                if (safe.Length == 0) safe = "(invalid)";
            }
            Write(tag + " " + safe);
        }

        /// <summary>
        /// Outside debug mode only the text before the first '|' is logged and null is skipped.
        /// </summary>
        internal static void WriteMessage(string message)
        {
            if (EggConfig.DebugEnabled)
            {
                Write("web message: " + message);
            }
            else
            {
                if (message == null) return;
                int idx = message.IndexOf('|');
                Write("web message: " + (idx >= 0 ? message.Substring(0, idx) : message));
            }
        }

        /// <summary>
        /// Keeps one older generation: a log over MaxBytes is copied to path.1, replacing any
        /// earlier copy, then deleted even if the copy failed.
        /// </summary>
        private static void RotateIfNeeded()
        {
            if (!File.Exists(path)) return;
            FileInfo info = new FileInfo(path);
            if (info.Length <= MaxBytes) return;
            string backup = path + ".1";
            try { File.Copy(path, backup, true); } catch { }
            File.Delete(path);
        }
    }
}
