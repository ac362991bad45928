namespace SysSignInspectorPro.Views
{
    using System.Windows.Controls;

    public partial class SearchBox : UserControl
    {
        /// <summary>
        /// No code-behind logic; the content comes from the XAML.
        /// </summary>
        public SearchBox()
        {
            InitializeComponent();
        }
    }
}
