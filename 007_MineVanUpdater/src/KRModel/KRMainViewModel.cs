/*
 * Turns progress snapshots into display strings for a bound view. Update casts the incoming
 * KRModelData to KRProgressModelData and copies stage, total and current. From these it derives an
 * integer percentage, size text through the optional ProgressConverter, speed text through the
 * optional SpeedConverter and a remaining-time string. Each property setter raises PropertyChanged
 * only when its value actually changes, so repeated identical snapshots trigger no extra UI
 * refresh. ShowError and ResetError flip a private flag that decides which of the progress and
 * error panels is visible.
 */
using System.Windows;

namespace MineVanUpdater.KRModel
{
    /// <summary>
    /// One progress snapshot; a negative Speed marks the speed as unknown, so Update keeps the
    /// previous speed and remaining-time text.
    /// </summary>
    internal class KRProgressModelData : KRModelData
    {
        public string Stage { get; set; }
        public long Total { get; set; }
        public long Current { get; set; }
        public long Speed { get; set; }
    }

    internal class KRMainViewModel : KRViewModel
    {
        private string _stage;
        private string _percent;
        private int _progress;

        private long _total;
        private long _current;
        private string _speed;
        private string _progressDetail;
        private string _remainTime;

        /// <summary>
        /// Backs the two computed Visibility properties, which have no setters, so every change to
        /// it must be followed by notifications for both.
        /// </summary>
        private bool _isErrorState = false;
        /// <summary>
        /// Optional speed formatter; a null return is shown as an empty string.
        /// </summary>
        public delegate string? SpeedConverterCallback(long speed);

        public SpeedConverterCallback SpeedConverter { get; set; }

        /// <summary>
        /// Optional formatter applied separately to total and current; when it is unset, the raw
        /// numbers are shown.
        /// </summary>
        public delegate string ProgressConverterCallback(long progress);

        public ProgressConverterCallback ProgressConverter { get; set; }

        private string _errorContent = string.Empty;


        public KRMainViewModel()
        {
        }

        public string Stage
        {
            get => _stage;
            set
            {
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
        /// Exactly one of the two panels is visible at a time, chosen by the error flag.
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

        /// <summary>
        /// The flag is set before the notifications are raised, so bindings that re-read the
        /// computed visibilities see the new state.
        /// </summary>
        public void ShowError(string errorContent)
        {
            _isErrorState = true;
            ErrorContent = errorContent;
            OnPropertyChanged(nameof(ProgressPanelVisibility));
            OnPropertyChanged(nameof(ErrorPanelVisibility));
        }

        public void ResetError()
        {
            _isErrorState = false;
            ErrorContent = string.Empty;
            OnPropertyChanged(nameof(ProgressPanelVisibility));
            OnPropertyChanged(nameof(ErrorPanelVisibility));
        }


        public override void Update(KRModelData modelData)
        {
            // Any other KRModelData subtype makes this cast throw InvalidCastException.
            var progressModelData = (KRProgressModelData)modelData;
            // A null or empty stage keeps the stage already shown.
            if (!string.IsNullOrEmpty(progressModelData.Stage))
            {
                Stage = progressModelData.Stage;
            }

            Total = progressModelData.Total;
            Current = progressModelData.Current;
            // A zero or negative total would produce an infinite or NaN ratio, so progress falls
            // back to 0.
            if (Total > 0)
            {
                // Truncates rather than rounds: current 999 of total 1000 gives 99, not 100.
                Progress = (int)((double)progressModelData.Current / progressModelData.Total * 100); // 计算进度百分比
            }
            else
            {
                Progress = 0;
            }
            // Uses full-width parentheses, e.g. （25%）.
            Percent = $"（{Progress}%）";

            if (ProgressConverter != null)
            {
                string totalSize = ProgressConverter.Invoke(progressModelData.Total);
                string currentSize = ProgressConverter.Invoke(progressModelData.Current);
                ProgressDetail = $"（{currentSize}/{totalSize}）";
            }
            else
            {
                ProgressDetail = $"（{progressModelData.Current}/{progressModelData.Total}）";
            }

            if (progressModelData.Speed >= 0) // 只有当速度数据有效（大于等于0）时才更新
            {
                if (SpeedConverter !=  null)
                {
                    Speed = SpeedConverter.Invoke(progressModelData.Speed) ?? "";
                }
                else
                {
                    Speed = $"{progressModelData.Speed}";
                }
            }

            // Zero speed shows the placeholder "--:--:--"; a negative speed leaves the previous
            // remaining time untouched.
            if (progressModelData.Speed == 0)
            {
                RemainTime = RemainTimeConvert(-1);
            }
            else if (progressModelData.Speed > 0)
            {
                // The remaining amount is divided by speed and rounded to whole seconds: total
                // 1000, current 400 and speed 200 give 3 seconds.
                long totalSeconds = (long)Math.Round((double)(progressModelData.Total - progressModelData.Current) / progressModelData.Speed);
                // A result that rounds to 0 is shown as 1 second, such as 50 left at speed 200, or
                // current equal to total.
                if (totalSeconds == 0)
                {
                    totalSeconds = 1;
                }
                RemainTime = RemainTimeConvert(totalSeconds);
            }
        }

        /// <summary>
        /// Negative input gives the placeholder. Hours are not wrapped at 24, so 3725 gives
        /// 01:02:05 and 90000 gives 25:00:00.
        /// </summary>
        private string RemainTimeConvert(long seconds)
        {
            if (seconds < 0)
            {
                return "--:--:--";
            }
            long hours = seconds / 3600;
            long minutes = (seconds % 3600) / 60;
            long remainingSeconds = seconds % 60;
            return $"{hours:D2}:{minutes:D2}:{remainingSeconds:D2}";
        }
    }
}
