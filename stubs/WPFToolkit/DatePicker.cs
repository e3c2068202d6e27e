// Stand-in for the WPF Toolkit library's DatePicker: it hands on to WPF's own DatePicker.
namespace Microsoft.Windows.Controls
{
    public class DatePicker : System.Windows.Controls.DatePicker
    {
    }
}
