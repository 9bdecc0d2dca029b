/*
 * Stores integers in PlayerPrefs, each under the runtime name of its class. Every SavableInt
 * subscribes to three static events in its constructor, so SaveTrigger, LoadTrigger and
 * ResetTrigger reach every instance created so far. Money and Record are lazy singletons read and
 * written through static Value properties, the Selected classes reload from PlayerPrefs on each
 * read of Number, and the Data classes keep owned items as a bitmask with item 0 owned by default.
 * IsFirstBuy uses a separate key as a one-time flag.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;


namespace SaveGame
{
    public class SaveProfileManager : MonoBehaviour
    {
        /// <summary>
        /// Contract for objects driven by the three static save events.
        /// </summary>
        public interface ISaveCallbackReciver
        {
            void OnSave();
            void OnLoad();
            void OnReset();
        }

        public delegate void SaveCallback();
        public delegate void LoadCallback();
        public delegate void ResetCallback();

        private static SaveProfileManager _instance;
        /// <summary>
        /// Searches the scene on first access and caches the result; while none is found it stays
        /// null and the search repeats on the next access.
        /// </summary>
        public static SaveProfileManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = FindObjectOfType<SaveProfileManager>();
                }
                return _instance;
            }
        }

        private static event SaveCallback Save;
        private static event LoadCallback Load;
        private static event ResetCallback Reset;
        
        /// <summary>
        /// Each trigger calls every handler registered by SavableInt constructors.
        /// </summary>
        public static void SaveTrigger() { Save(); }
        public static void LoadTrigger() { Load(); }
        public static void ResetTrigger() { Reset(); }

        #region SaveClasses

        /// <summary>
        /// Base for each stored integer; the constructor attaches the instance to the static events
        /// so a broadcast reaches it.
        /// </summary>
        public class SavableInt : ISaveCallbackReciver
        {
            protected int value;

            public SavableInt()
            {
                Save += OnSave;
                Load += OnLoad;
                Reset += OnReset;
            }

            public virtual string Name
            {
                // The key is the concrete class name, e.g. "Money" or "SkinData", so all instances
                // of one class share one stored value.
                get { return GetType().Name; }
            }

            /// <summary>
            /// A missing key runs the virtual OnReset, so each subclass decides what an unsaved
            /// value starts as.
            /// </summary>
            public virtual void OnLoad()
            {
                if (PlayerPrefs.HasKey(Name))
                    value = PlayerPrefs.GetInt(Name);
                else
                    OnReset();
            }
            /// <summary>
            /// Deletes the key, then writes 0 back, so the key exists afterwards.
            /// </summary>
            public virtual void OnReset()
            {
                PlayerPrefs.DeleteKey(Name);
                value = 0;
                OnSave();
            }
            public virtual void OnSave()
            {
                PlayerPrefs.SetInt(Name, value);
            }
        }

        /// <summary>
        /// One instance through Instance; each set of Value writes straight through to PlayerPrefs.
        /// </summary>
        public sealed class Money : SavableInt
        {
            private static Money _instance;

            public Money()
            {
                OnLoad();
            }

            static Money Instance
            {
                get
                {
                    if (_instance == null)
                    {
                        _instance = new Money();
                        _instance.OnLoad();
                    }
                    return _instance;
                }
            }

            public static int Value
            {
                get
                {
                    return Instance.value;
                }
                set
                {
                    Instance.value = value;
                    Instance.OnSave();
                }
            }

            public override void OnSave()
            {
                base.OnSave();
            }
            /// <summary>
            /// Unlike the base, zeroes the value without writing it back, so the key stays absent
            /// until the next save.
            /// </summary>
            public override void OnReset()
            {
                PlayerPrefs.DeleteKey(Name);
                value = 0;
            }
        }

        /// <summary>
        /// Same lazy singleton pattern as Money; LevelController writes elapsed seconds here once
        /// per second.
        /// </summary>
        public sealed class Record : SavableInt
        {
            private static Record _instance;

            public Record()
            {
                OnLoad();
            }

            static Record Instance
            {
                get
                {
                    if (_instance == null)
                    {
                        _instance = new Record();
                        _instance.OnLoad();
                    }
                    return _instance;
                }
            }

            public static int Value
            {
                get
                {
                    return Instance.value;
                }
                // Values not greater than the stored one are ignored, so the record only rises:
                // with 90 stored, setting 60 leaves 90.
                set
                {
                    if (value > Instance.value)
                    {
                        Instance.value = value;
                        Instance.OnSave();
                    }
                }
            }

            public override void OnSave()
            {
                base.OnSave();
            }
            public override void OnReset()
            {
                PlayerPrefs.DeleteKey(Name);
                value = 0;
            }
        }

        /// <summary>
        /// The five Selected classes differ only in name, which gives each its own key.
        /// </summary>
        public class SelectedPants:SavableInt
        {
            public int Number
            {
                get
                {
                    // Reloads before returning, so a write through another instance of the same
                    // class is seen.
                    OnLoad();
                    return value;
                }
                set
                {
                    this.value = value;
                    OnSave();
                }
            }
        }

        public class SelectedSkin : SavableInt
        {
            public int Number
            {
                get
                {
                    OnLoad();
                    return value;
                }
                set
                {
                    this.value = value;
                    OnSave();
                }
            }
        }

        public class SelectedHat : SavableInt
        {
            public int Number
            {
                get
                {
                    OnLoad();
                    return value;
                }
                set
                {
                    this.value = value;
                    OnSave();
                }
            }
        }

        public class SelectedSash : SavableInt
        {
            public int Number
            {
                get
                {
                    OnLoad();
                    return value;
                }
                set
                {
                    this.value = value;
                    OnSave();
                }
            }
        }

        public class SelectedBoots : SavableInt
        {
            public int Number
            {
                get
                {
                    OnLoad();
                    return value;
                }
                set
                {
                    this.value = value;
                    OnSave();
                }
            }
        }

        public abstract class Data : SavableInt
        {
            protected Data() {}

            /// <summary>
            /// Bit n marks item n as owned: value 5 (binary 101) means items 0 and 2. OnLoad
            /// refreshes the mask first.
            /// </summary>
            public bool IsBought(int number)
            {
                OnLoad();
                return ((1 << number) & value) != 0;
            }

            /// <summary>
            /// Sets the bit and saves: OnBuy(3) on 5 gives 13. C# masks int shift counts to 0–31,
            /// so only 32 items are distinct.
            /// </summary>
            public void OnBuy(int number)
            {
                value |= 1 << number;
                OnSave();
            }

            public override void OnReset()
            {
                // Item 0 stays owned.
                base.OnReset();
                OnBuy(0);
            }
        }
        
        public sealed class SkinData : Data
        {
            /// <summary>
            /// The value is 0 before any load, so setting it to 1 marks item 0 owned until IsBought
            /// loads the stored mask.
            /// </summary>
            public SkinData()
            {
                if (value == 0)
                {
                    value = 1;
                }
            }
        }

        public sealed class HatsData : Data
        {
            public HatsData()
            {
                if (value == 0)
                {
                    value = 1;
                }
            }
        }

        public sealed class PantsData : Data
        {
            public PantsData()
            {
                if (value == 0)
                {
                    value = 1;
                }
            }
        }

        public sealed class SashesData : Data
        {
            public SashesData()
            {
                if (value == 0)
                {
                    value = 1;
                }
            }
        }

        public sealed class BootsData : Data
        {
            public BootsData()
            {
                if (value == 0)
                {
                    value = 1;
                }
            }
        }

        /// <summary>
        /// Created when the class is first used, each registering with the save events.
        /// </summary>
        public static SelectedPants pants = new SelectedPants();
        public static SelectedSkin skin = new SelectedSkin();
        public static SelectedHat hat = new SelectedHat();
        public static SelectedSash sash = new SelectedSash();
        public static SelectedBoots boots = new SelectedBoots();

        public static SkinData skinData = new SkinData();
        public static HatsData hatsData = new HatsData();
        public static PantsData pantsData = new PantsData();
        public static SashesData sashesData = new SashesData();
        public static BootsData bootsData = new BootsData();

        #endregion

        /// <summary>
        /// True only while the "First" key is absent; it then writes the key, so later calls return
        /// false until PlayerPrefs is cleared.
        /// </summary>
        public static bool IsFirstBuy()
        {
            if (PlayerPrefs.HasKey("First"))
                return false;
            PlayerPrefs.SetInt("First", 1);
            return true;
        }
    }
}
