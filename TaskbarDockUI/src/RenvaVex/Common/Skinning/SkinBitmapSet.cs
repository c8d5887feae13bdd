using System.Collections.Generic;

namespace RenvaVex.Common.Skinning
{
    /// <summary>
    /// One skin's bitmaps, one per state; a state with no bitmap reads as null.
    /// </summary>
    public class SkinBitmapSet
    {
        private Dictionary<SkinState, SkinBitmap> Bitmaps = new Dictionary<SkinState, SkinBitmap>();

        public SkinBitmap this[SkinState State]
        {
            get { SkinBitmap Result; Bitmaps.TryGetValue(State, out Result); return Result; }
            set { Bitmaps[State] = value; }
        }

        /// <summary>
        /// Pressed wins over mouseover; Selected picks the selected variant of either.
        /// </summary>
        public static SkinState GetStateFromFlags(bool Selected, bool MouseOver, bool MousePressed)
        {
            SkinState State = MousePressed ? SkinState.Pressed : (MouseOver ? SkinState.Mouseover : SkinState.Default);
            return Selected ? State + 3 : State;
        }
    }
}
