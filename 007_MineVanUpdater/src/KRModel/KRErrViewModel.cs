/*
 * Carries an error text from model data into a bindable Content property. Update copies the text
 * over, and the change notification fires only when the text actually differs.
 */
namespace MineVanUpdater.KRModel
{
    class KRErrViewModelData : KRModelData
    {
        public string ErrConstent { get; set; } = string.Empty;

        public KRErrViewModelData() { }
    }

    class KRErrViewModel : KRViewModel
    {
        public string? content;
        public string? Content
        {
            set 
            {
                if (content != value)
                {
                    content = value;
                    OnPropertyChanged(nameof(Content));
                }
            }

            get { return content; }
        }

        public override void Update(KRModelData modelData)
        {
            // The cast assumes callers pass KRErrViewModelData; any other KRModelData subtype
            // throws InvalidCastException here.
            KRErrViewModelData errModelData = (KRErrViewModelData)modelData;

            Content = errModelData.ErrConstent;
        }
    }
}
