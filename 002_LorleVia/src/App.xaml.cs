namespace LorleVia
{
    using System.Windows;

    /// <summary>
    /// The program.
    /// </summary>
    public partial class App : Application
    {
    }
}
