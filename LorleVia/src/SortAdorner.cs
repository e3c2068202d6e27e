using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.ComponentModel;
using NLog;

namespace LorleVia
{
    /// <summary>
    /// Petit adorner pour afficher le sens de tri
    /// </summary>
    public class SortAdorner : Adorner
    {
        #region Membres
        private static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// This triangle is 10 by 5 with its point downward, since y grows downward; the descending
        /// shape points upward.
        /// </summary>
        private static readonly Geometry _AscGeometry = Geometry.Parse("M 0,0 L 10,0 L 5,5 Z");
        private static readonly Geometry _DescGeometry = Geometry.Parse("M 0,5 L 10,5 L 5,0 Z");
        #endregion

        #region Constructeurs

        /// <summary>
        /// Constructeur
        /// </summary>
        /// <param name="element"></param>
        /// <param name="dir"></param>
        public SortAdorner(UIElement element, ListSortDirection dir)
            : base(element)
        {
            // Mémorise le sens de tri
            Direction = dir;
        }
        #endregion

        #region Dessin

        /// <summary>
        /// Rendu
        /// </summary>
        /// <param name="drawingContext"></param>
        protected override void OnRender(DrawingContext drawingContext)
        {
            logger.Trace("OnRender");
            // Nothing is drawn when the element is under 20 px wide.
            base.OnRender(drawingContext);

            // Si pas assez de place on arrête.
            if (AdornedElement.RenderSize.Width < 20)
                return;

            // Dessine le triangle.
            drawingContext.PushTransform(new TranslateTransform(AdornedElement.RenderSize.Width - 15, (AdornedElement.RenderSize.Height - 5) / 2));
            // The offset puts the triangle from width-15 to width-5 and centres it vertically;
            // width 100 and height 25 give (85, 10).
            drawingContext.DrawGeometry(Brushes.Black, null, Direction == ListSortDirection.Ascending ? _AscGeometry : _DescGeometry);
            // Must match the PushTransform above, or later drawing keeps the offset.
            drawingContext.Pop();
        }
        #endregion

        #region Propriétés

        /// <summary>
        /// Sens de tri
        /// </summary>
        public ListSortDirection Direction { get; private set; }
        #endregion
    }
}
