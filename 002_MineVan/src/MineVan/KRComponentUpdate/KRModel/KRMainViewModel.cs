/*
 * Holds the display state for an update progress screen and turns raw progress samples into
 * formatted text that listeners observe through property-change notifications. Update casts
 * incoming data to KRProgressModelData and copies the counts. It then derives a percentage, a
 * detail string, a speed string and an estimated remaining time. Optional converter callbacks let
 * the owner format counts and speeds; without them the raw numbers are shown. ShowError and
 * ResetError flip a private flag that decides which of two panels is visible.
 */
using System;
using System.Windows;

namespace MineVan.KRComponentUpdate.KRModel
{
    class KRMainViewModel: KRViewModel
    {
        /// <summary>
        /// When set, formats the value shown in Speed; a null return becomes an empty string.
        /// </summary>
        public delegate string? SpeedConverterCallback(long speed);
        public SpeedConverterCallback? SpeedConverter { get; set; }
        /// <summary>
        /// When set, formats both Total and Current inside ProgressDetail; without it the raw
        /// numbers are shown.
        /// </summary>
        public delegate string? ProgressConverterCallback(long progress);
        public ProgressConverterCallback? ProgressConverter { get; set; }

        private string _stage;
        private string _percent;
        private int _progress;
        private long _total;
        private long _current;
        private string _speed;
        private string _progressDetail;
        private string _remainTime;
        /// <summary>
        /// Decides which of the two panel visibilities is Visible; it changes only through
        /// ShowError and ResetError, which also announce the derived properties.
        /// </summary>
        private bool _isErrorState = false;
        private string _errorContent = string.Empty;
        public KRMainViewModel()
        {
        }

        public string Stage
        {
            get => _stage;
            set
            {
                // PropertyChanged is raised only on a real change, so Update can assign every
                // property on each sample without repeating notifications for unchanged values.
                if (_stage != value)
                {
                    _stage = value;
                    OnPropertyChanged(nameof(Stage));
                }
            }
        }
        public long Total
        {
            get => _total;
            set
            {
                if (_total != value)
                {
                    _total = value;
                    OnPropertyChanged(nameof(Total));
                }                
            }
        }
        public long Current
        {
            get => _current;
            set
            {
                if (_current != value)
                {
                    _current = value;
                    OnPropertyChanged(nameof(Current));
                }
            }
        }
        public string Percent
        {
            get => _percent;
            set
            {
                if (_percent != value)
                {
                    _percent = value;
                    OnPropertyChanged(nameof(Percent));
                }
            }
        }
        public int Progress
        {
            get => _progress;
            set
            {
                if (_progress != value)
                {
                    _progress = value;
                    OnPropertyChanged(nameof(Progress));
                }
            }
        }
        public string Speed
        {
            get => _speed;
            set
            {
                if (_speed != value)
                {
                    _speed = value;
                    OnPropertyChanged(nameof(Speed));
                }
            }
        }
        public string ProgressDetail
        {
            get => _progressDetail;
            set
            {
                if (_progressDetail != value)
                {
                    _progressDetail = value;
                    OnPropertyChanged(nameof(ProgressDetail));
                }
            }
        }
        public string RemainTime
        {
            get => _remainTime;
            set
            {
                if (_remainTime != value)
                {
                    _remainTime = value;
                    OnPropertyChanged(nameof(RemainTime));
                }
            }
        }

        /// <summary>
        /// Computed from _isErrorState with no backing field, so listeners hear of a change only
        /// when ShowError or ResetError raise the event by name.
        /// </summary>
        public Visibility ProgressPanelVisibility => _isErrorState ? Visibility.Collapsed : Visibility.Visible;
        public Visibility ErrorPanelVisibility => _isErrorState ? Visibility.Visible : Visibility.Collapsed;

        public string ErrorContent
        {
            get => _errorContent;
            set
            {
                if (_errorContent != value)
                {
                    _errorContent = value;
                    OnPropertyChanged(nameof(ErrorContent));
                }
            }
        }

        public void ShowError(string errorContent)
        {
            _isErrorState = true;
            ErrorContent = errorContent;
            // Both visibilities are recomputed from the flag, so each must be announced here or
            // listeners keep showing the old panel.
            OnPropertyChanged(nameof(ProgressPanelVisibility));
            OnPropertyChanged(nameof(ErrorPanelVisibility));
        }

        public void ResetError()
        {
            _isErrorState = false;
            ErrorContent = String.Empty;
            OnPropertyChanged(nameof(ProgressPanelVisibility));
            OnPropertyChanged(nameof(ErrorPanelVisibility));
        }

        /// <summary>
        /// Expects a KRProgressModelData; any other KRModelData subtype makes the cast throw
        /// InvalidCastException.
        /// </summary>
        public override void Update(KRModelData modelData)
        {
            KRProgressModelData data = (KRProgressModelData)modelData;
            // A null or empty stage keeps the previously shown stage instead of blanking it.
            if (!string.IsNullOrEmpty(data.Stage))
            {
                Stage = data.Stage;
            }
            Total = data.Total;
            Current = data.Current;
            // The guard on Total avoids dividing by zero. For example, Current 250 and Total 1000
            // give 25.0, which is truncated to 25 and shown as （25%）.
            if (Total > 0)
            {
                Progress = (int)(((double)data.Current / data.Total) * 100);
            }
            else
            {
                Progress = 0;
            }

            Percent = $"（{Progress}%）";
            if (ProgressConverter is null)
            {
                ProgressDetail = $"（{data.Current}/{data.Total}）";
            }
            else
            {
                string total = ProgressConverter(data.Total);
                string current = ProgressConverter(data.Current);
                ProgressDetail = $"（{current}/{total}）";
            }
            // A negative speed leaves both Speed and RemainTime at their previous values.
            if (data.Speed >= 0)
            {
                if (SpeedConverter is null)
                {
                    Speed = $"{data.Speed}";
                }
                else
                {
                    Speed = SpeedConverter(data.Speed) ?? "";
                }
            }
            // Zero speed gives no estimate, so -1 is passed to produce the placeholder text.
            if (data.Speed == 0)
            {
                RemainTime = RemainTimeConvert(-1);
            }
            else if (data.Speed > 0)
            {
                // Remaining amount divided by amount per second, rounded. For example, Total 1000,
                // Current 400 and Speed 100 give 6, shown as 00:00:06. A rounded 0 is raised to 1,
                // so a positive speed always shows at least one second.
                long seconds = (long)Math.Round((double)(data.Total - data.Current) / data.Speed);
                if (seconds == 0)
                {
                    seconds = 1;
                }
                RemainTime = RemainTimeConvert(seconds);
            }
        }

        /// <summary>
        /// Splits whole seconds into two-digit hours, minutes and seconds. For example, 3725 gives
        /// 1, 2 and 5, shown as 01:02:05. Hours above 99 print with more digits, and any negative
        /// input returns the placeholder.
        /// </summary>
        private string RemainTimeConvert(long seconds)
        {
            if (seconds < 0)
            {
                return "--:--:--";
            }
            long hours = seconds / 3600;
            long minutes = (seconds % 3600) / 60;
            long currentSeconds = seconds % 60;
            return $"{hours:D2}:{minutes:D2}:{currentSeconds:D2}";
        }
    }
}
