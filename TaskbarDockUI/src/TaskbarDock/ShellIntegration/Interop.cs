/*
 * Holds a serializable record of an icon's name, the point where its icon is drawn, and the
 * rectangle covering its whole item.
 */
using System;
using System.Drawing;

namespace TaskbarDock.ShellIntegration
{
    public class Interop
    {
        #region Nested Types
        
        /// <summary>
        /// Lets instances go through .NET runtime serialization; all three fields are serializable
        /// types.
        /// </summary>
        [Serializable]
        public class TaskbarIconDrawnData
        {
            /// <summary>
            /// Starts as an empty string, not null.
            /// </summary>
            private string _IconName = "";
            public string IconName
            {
                get { return _IconName; }
                set { _IconName = value; }
            }

            private Point _IconDrawPosition = new Point();
            public Point IconDrawPosition
            {
                get { return _IconDrawPosition; }
                set { _IconDrawPosition = value; }
            }

            /// <summary>
            /// Starts at the origin with zero width and height, like the draw position.
            /// </summary>
            private Rectangle _ItemFullBounds = new Rectangle();
            public Rectangle ItemFullBounds
            {
                get { return _ItemFullBounds; }
                set { _ItemFullBounds = value; }
            }
        }
        #endregion
    }
}
