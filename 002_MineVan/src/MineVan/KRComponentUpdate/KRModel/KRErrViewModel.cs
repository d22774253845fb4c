/*
 * Carries an error text into a bindable Content property: Update casts the payload to
 * KRErrViewModelData and copies ErrConstent, and the setter raises a change notification only when
 * the value differs.
 */
namespace MineVan.KRComponentUpdate.KRModel
{
    class KRErrViewModelData : KRModelData
    {
        public string ErrConstent { get; set; } = string.Empty;
        public KRErrViewModelData() { }
    }

    class KRErrViewModel : KRViewModel
    {
        public string content;
        public string Content
        {
            get
            {
                return content;
            }
            set
            {
                if (content != value)
                {
                    content = value;
                    OnPropertyChanged("Content");
                }
            }
        }

        public override void Update(KRModelData modelData)
        {
            // Any other KRModelData subtype makes this cast throw InvalidCastException.
            KRErrViewModelData viewModelData = (KRErrViewModelData)modelData;
            Content = viewModelData.ErrConstent;
        }

        public KRErrViewModel() { }
    }
}
