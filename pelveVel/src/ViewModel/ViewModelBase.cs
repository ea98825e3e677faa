/*
 * Collects the shared plumbing for the view models: a base class that raises property-change
 * events, per-type shared instances, unit constants and a palette of colour names. It also holds
 * command classes that wrap delegates for WPF bindings. MapSettings keeps the map display options
 * as a value type that raises change events only for real changes, and converts to and from
 * camel-case JSON through one shared serializer setting. ParamArgs and EventArgs carry either one
 * value, or an event kind plus a value, through events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Windows.Input;

namespace pelveVel.ViewModel
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        /// <summary>Log tag of the view models.</summary>
        protected const string TAG = "VIEWMODEL";

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// When called from a property without an argument, CallerMemberName fills in that
        /// property's name; a null name raises nothing.
        /// </summary>
        protected void InvokePropertyChanged([CallerMemberName] string PropertyName = null)
        {
            if( null != PropertyName)
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(PropertyName));
        }

        protected bool IsModify<T>(T field, T value)
        {
            if (field == null) return true;
            return !EqualityComparer<T>.Default.Equals(field, value);
        }

        // About Unit
        public const double M_SECOND_SPEED_TO_KM_HOUR_SPEED = 3.6; 
        /// <summary>
        /// Conversion factors: multiplying m/s by 3.6 gives km/h, so 10 m/s is 36 km/h. One mile is
        /// 1.609344 km and 5280 feet, and 1000 m is about 3280.84 feet.
        /// </summary>
        public const double MILE_TO_KILOMETER = 1.609344;
        public const double FEET_PER_METER = 3.280839895;
        public const double FEET_PER_MILE = 5280.0;

        public static class SharedVM
        {
            /// <summary>
            /// Holds one instance per concrete view-model type, created by Get on first request and
            /// returned unchanged afterwards, so every caller of Get&lt;T&gt; shares the same
            /// object and its state.
            /// </summary>
            private static readonly Dictionary<Type, ViewModelBase> mViewModels = new Dictionary<Type, ViewModelBase>();
            public static T Get<T>() where T : ViewModelBase, new()
            {
                var type = typeof(T);
                var model = mViewModels.ContainsKey(type) ? mViewModels[type] : null;

                if (null == model)
                {
                    model = new T();
                    mViewModels[type] = model;
                }

                return model as T;
            }
        }

        /// <summary>
        /// Each entry is a WPF named colour; string.Format with no arguments returns the text
        /// unchanged.
        /// </summary>
        public static string[] mapRouteColorNames = new string[] {
              string.Format("HotPink")
            , string.Format("Tomato")
            , string.Format("Red")
            , string.Format("Crimson")
            , string.Format("Maroon")

            , string.Format("CadetBlue")
            , string.Format("DodgerBlue")
            , string.Format("SteelBlue")
            , string.Format("Blue")
            , string.Format("MediumBlue")
            , string.Format("DarkBlue")
            , string.Format("BlueViolet")

            , string.Format("MediumVioletRed")
            , string.Format("DarkMagenta")

            , string.Format("MediumSeaGreen")
            , string.Format("LimeGreen")
            , string.Format("Green")
            , string.Format("DarkGreen")
            , string.Format("Olive")
            
            , string.Format("Yellow")
            , string.Format("Gold")
            , string.Format("Orange")
            , string.Format("DarkOrange")
            , string.Format("Peru")

            , string.Format("DarkGray")
            , string.Format("DimGray")
            , string.Format("DarkSlateGray")
            , string.Format("Black")

                    };
    }

    /// <summary>
    /// Adapts parameterless delegates to DelegateCommand&lt;object&gt; by ignoring the command
    /// parameter.
    /// </summary>
    public class DelegateCommand : DelegateCommand<object>
    {
        public DelegateCommand(Action execute)
            : base((o) => execute())
        {
        }

        public DelegateCommand(Action execute, Func<bool> canExecute)
            : base((o) => execute(), (o) => canExecute())
        {
        }
    }

    /// <summary>
    /// Command whose delegates take the command parameter as T; a parameter of another type
    /// reaches them as default(T). With no predicate the command is always executable.
    /// </summary>
    public class DelegateCommand<T> : ICommand
    {
        private readonly Action<T> mExecute;
        private readonly Func<T, bool> mCanExecute;

        public DelegateCommand(Action<T> execute)
            : this(execute, null)
        {
        }

        public DelegateCommand(Action<T> execute, Func<T, bool> canExecute)
        {
            mExecute = execute;
            mCanExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return mCanExecute == null || mCanExecute(parameter is T p ? p : default);
        }

        public void Execute(object parameter)
        {
            mExecute(parameter is T p ? p : default);
        }
    }

    /// <summary>
    /// Parameterless command; CanExecute is true when no predicate was given.
    /// </summary>
    class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public RelayCommand(Action execute)
            :this(execute, null)
        {
        }

        public RelayCommand(Action execute, Func<bool> canExecute)
        {
            // A null action is rejected here so that Execute can call it without a check.
            if (execute == null)
                throw new ArgumentNullException("execute");

            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            // Only a command with a predicate subscribes to CommandManager.RequerySuggested,
            // because without one CanExecute never changes.
            add { if (_canExecute != null) CommandManager.RequerySuggested += value; }
            remove { if (_canExecute != null) CommandManager.RequerySuggested -= value; }
        }

        [System.Diagnostics.DebuggerStepThrough]
        public bool CanExecute(object parameter)
        {
            return _canExecute == null ? true : _canExecute();
        }

        public void Execute(object parameter)
        {
            _execute();
        }
    }

    /// <summary>
    /// The parameter is converted with as, so a value of another type reaches both delegates as
    /// null. With no predicate the command is always executable, and with no action Execute does
    /// nothing.
    /// </summary>
    public class RelayCommand<TParam> : ICommand where TParam : class {
        private readonly Action<TParam> mExecute;
        private readonly Func<TParam, bool> mCanExecute;

        public RelayCommand(Action<TParam> execute) {
            mExecute = execute;
        }

        public RelayCommand(Action<TParam> execute, Func<TParam, bool> canExecute) {
            mExecute = execute;
            mCanExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged {
            // Always hooked to RequerySuggested, so WPF re-queries CanExecute whenever the
            // CommandManager suggests it.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter) {
            return mCanExecute == null || mCanExecute(parameter as TParam);
        }

        public void Execute(object parameter) {
            mExecute?.Invoke(parameter as TParam);
        }
    }

    /// <summary>
    /// Every setter returns early when the value is unchanged, so PropertyChanged fires only for
    /// real changes.
    /// </summary>
    public struct MapSettings : INotifyPropertyChanged
    {
        public enum LineStyle { SOLID, SOLID_AUTO_DASH, POINT_ONLY }
        public enum TimelineMode { POINT_TIME_FIRST, ROUTE_TIME_FIRST }
        public enum TimeInfoMode { OFF, TOOLTIP, BOARD }
        
        public MapType MapType {
            get => mMapType;
            set
            {
                if (value == mMapType)
                    return;
                mMapType = value;
                OnPropertyChanged(nameof(MapType));
            }
        }
        MapType mMapType;

        public MapSource MapSource {
            set {
                if (value == mMapSource)
                    return;
                mMapSource = value;
                OnPropertyChanged(nameof(MapSource));
            }
            get => mMapSource;
        }
        MapSource mMapSource;

        public (double, double) HomePosition {
            set {
                // Compares the two coordinates one by one; the event fires if either one differs.
                if (value.Item1 == mHomePosition.Item1 && 
                    value.Item2 == mHomePosition.Item2)
                    return;
                mHomePosition = value;
                OnPropertyChanged(nameof(HomePosition));
            }
            get => mHomePosition;
        }
        (double, double) mHomePosition;

        public LineStyle Outline {
            set
            {
                if (value == mOutline)
                    return;
                mOutline = value;
                OnPropertyChanged(nameof(Outline));
            }
            get => mOutline;
        }
        LineStyle mOutline;

        public TimelineMode Timeline {
            set {
                if (value == mTimeline)
                    return;
                mTimeline = value;
                OnPropertyChanged(nameof(Timeline));
            }
            get => mTimeline;
        }
        TimelineMode mTimeline;

        public TimeInfoMode TimeInfo {
            set
            {
                if (value == mTimeInfo)
                    return;
                mTimeInfo = value;
                OnPropertyChanged(nameof(TimeInfo));
            }
            get => mTimeInfo;
        }
        TimeInfoMode mTimeInfo;

        /// <summary>
        /// Serialized under timeGrain instead of the camel-case property name.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("timeGrain")]
        public int TimelineGrainUnit {
            set
            {
                // Values below 1000 are raised to 1000, so setting 200 stores 1000. The getter
                // applies the same floor, so a fresh MapSettings with 0 stored reports 1000.
                int sanitize_val = Math.Max(value, 1000);
                if (sanitize_val == mTimelineGrainUnit)
                    return;
                mTimelineGrainUnit = sanitize_val;
                OnPropertyChanged(nameof(TimelineGrainUnit));
            }
            get => Math.Max(mTimelineGrainUnit, 1000);
        }
        int mTimelineGrainUnit;

        /// <summary>
        /// Serialized under the explicit name disMarks.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("disMarks")]
        public MarkKind DisabledMarks {
            set
            {
                if (value == mDisabledMarks)
                    return;
                mDisabledMarks = value;
                OnPropertyChanged(nameof(DisabledMarks));
            }
            get => mDisabledMarks;
        }
        MarkKind mDisabledMarks;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Shared by CreateFrom and ToJson, so names are written and read in the same camel-case
        /// form.
        /// </summary>
        static Newtonsoft.Json.JsonSerializerSettings sJsonSettings = new Newtonsoft.Json.JsonSerializerSettings()
        {
            ContractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver
            {
                NamingStrategy = new Newtonsoft.Json.Serialization.CamelCaseNamingStrategy()
            }
        };

        public static MapSettings CreateFrom(string json)
        {
            // A null or empty string gives default settings without calling the deserializer.
            if (string.IsNullOrEmpty(json))
                return new MapSettings();

            return ObreLin.Utilities.Utils.RunNoThrows(() =>
                Newtonsoft.Json.JsonConvert.DeserializeObject<MapSettings>(json, sJsonSettings),
                new MapSettings());
        }

        void OnPropertyChanged([CallerMemberName] string name = "")
        {
            if (name != null)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// ToString yields the JSON text, or an empty string when serialization returns null.
        /// </summary>
        public override string ToString() => ToJson() ?? string.Empty;
        /// <summary>
        /// pretty selects indented output; the default writes everything on one line.
        /// </summary>
        public string ToJson(bool pretty = false) =>
            Newtonsoft.Json.JsonConvert.SerializeObject(this, pretty ? Newtonsoft.Json.Formatting.Indented : Newtonsoft.Json.Formatting.None, sJsonSettings);
    }

    /// <summary>
    /// Wraps one value for passing through events; only the class itself can change it after
    /// construction.
    /// </summary>
    public class ParamArgs<T>
    {
        public T param { get; private set; }
        
        public ParamArgs( T val )
        {
            param = val;
        }
    }

    /// <summary>
    /// Within this class, Object is the second type parameter, not System.Object, so event_param
    /// has whatever type the caller supplies.
    /// </summary>
    public class EventArgs<EVENT_TYPE, Object> : EventArgs
    {
        public EVENT_TYPE event_type { get; private set; }

        public Object event_param { get; private set; }

        public EventArgs(EVENT_TYPE evt, Object pram)
        {
            event_type = evt;
            event_param = pram;
        }
    }
}
