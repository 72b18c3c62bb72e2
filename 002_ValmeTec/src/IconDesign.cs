namespace ValmeTec
{
    using System.Windows.Controls;

    /// <summary>
    /// IconDesign
    /// </summary>
    public partial class IconDesign : UserControl
    {
        public IconDesign()
        {
            InitializeComponent();
        }
    }
}
