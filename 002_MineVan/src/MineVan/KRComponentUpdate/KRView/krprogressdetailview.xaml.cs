/*
 * Code-behind that only loads the progress detail layout defined in XAML.
 */
using System.Windows.Controls;

namespace MineVan.KRComponentUpdate.KRView
{
    public partial class KRProgressDetailView : System.Windows.Controls.UserControl
    {
        public KRProgressDetailView()
        {
            InitializeComponent();
        }
    }
}
