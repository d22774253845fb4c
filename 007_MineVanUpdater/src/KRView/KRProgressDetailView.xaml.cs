/*
 * Code-behind for a user control that only loads its XAML layout and adds no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace MineVanUpdater.KRView
{
    /// <summary>
    /// KRProgressDetailView.xaml 的交互逻辑
    /// </summary>
    public partial class KRProgressDetailView : UserControl
    {
        public KRProgressDetailView()
        {
            InitializeComponent();
        }
    }
}
