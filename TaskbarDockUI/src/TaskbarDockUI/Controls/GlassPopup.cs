/*
 * Shows a borderless layered popup that draws a skinned glass frame, optionally with an arrow
 * pointing at a target, over one or two helper windows that receive DWM blur-behind clipped to a
 * shape built from a mask image. Changes to LayeredBounds, ArrowLocation, ShowInnerFrame or the
 * opacities lead into DoRender. DoRender rebuilds the reusable 32-bit buffer, derives the blur
 * region, draws the frame, the arrow and the Render callback, passes the buffer to Update and then
 * raises LayeredWindowMovedSized. Skin images and paddings live in static fields loaded once and
 * shared by all instances. Mouse handlers turn drags on the frame into resize or move requests.
 * LockUpdating and UnlockUpdating bracket batches of changes so that at most one render or move
 * happens when the lock ends.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using RenvaVex.Common;
using RenvaVex.Common.Skinning;
using static RenvaVex.Common.GraphicsUtils;
using System.Drawing;
using System.IO;
using TaskbarDock;
using TaskbarDock.API;

namespace TaskbarDockUI.Controls
{
    /// <summary>
    /// The popup sits at the top of an owner chain, with BlurWindow below it and BlurWindow2 below
    /// that. Its own pixels come only from the buffer pushed by DoRender, and the blur shows
    /// through from the windows beneath.
    /// </summary>
    public class GlassPopup : LayeredForm
    {
        #region Static

        /// <summary>
        /// Read in CreateParams, so a change only affects window handles created after it.
        /// </summary>
        public static bool PopupsAreNoActivate = true;

        /// <summary>
        /// Set to true before any loading starts, so LoadStyle runs its body at most once per
        /// process, even if a load inside it throws.
        /// </summary>
        private static bool ImagesLoaded = false;
        /// <summary>
        /// Drawn as the visible frame when ShowInnerFrame is false. BackgroundImage2 is used when
        /// it is true, and the mask image is drawn only to build the blur region. All three are
        /// loaded with the same margin file.
        /// </summary>
        private static SkinBitmap BackgroundImage = null;
        private static SkinBitmap BackgroundImage2 = null;
        private static SkinBitmap BackgroundImageBlurMask = null;
        /// <summary>
        /// Keyed by every DockStyle value. None and Fill map to null, which the rendering and
        /// arrow-position code treat as having no arrow.
        /// </summary>
        private static Dictionary<DockStyle, Bitmap> ArrowImages = new Dictionary<DockStyle, Bitmap>();
        private static Dictionary<DockStyle, Bitmap> ArrowImagesBlurMasks = new Dictionary<DockStyle, Bitmap>();
        /// <summary>
        /// Holds the outer glow and inner frame paddings. BackgroundPaddingUse picks between the
        /// two definitions according to ShowInnerFrame.
        /// </summary>
        private static DialogDefinition BackgroundPadding = new DialogDefinition();
        private static DialogDefinition BackgroundPadding2 = new DialogDefinition();

        /// <summary>
        /// When true, dragging inside the content area moves the whole popup, and hovering there
        /// shows the SizeAll cursor. When false, such drags leave the bounds unchanged.
        /// </summary>
        public bool DragMoves = false;

        /// <summary>
		/// Draws a demo of the various layers to help debugging when
        /// the user holds down CTRL and shift + CTRL.
		/// </summary>
        public bool DemoLayers = false;

        /// <summary>
        /// Receives the Graphics of the popup's buffer and the ContentBounds rectangle, both in
        /// coordinates relative to the popup's top-left corner.
        /// </summary>
        public delegate void RenderHandler(Graphics g, Rectangle Clip);

        /// <summary>
        /// Invoked near the end of each DoRender drawing pass, after the frame and arrow are drawn,
        /// so client drawing lands on top of them. When null, the content area shows only the skin.
        /// </summary>
        public RenderHandler Render = null;

        /// <summary>
        /// Created lazily on the first DoRender and closed when the form closes. During an edge
        /// resize they are enabled with the buffer over the strips being erased, and they are
        /// disabled at the end of every completed render.
        /// </summary>
        ScreenFreezer FreezerX;
        ScreenFreezer FreezerY;

        /// <summary>
        /// Both windows get the same blur region. BlurWindow follows LayeredOpacity, and
        /// BlurWindow2 follows LayeredOpacity multiplied by DoubleBlurOpacity, adding a second,
        /// adjustable blur layer.
        /// </summary>
        BlurBackroundWindow BlurWindow;
        BlurBackroundWindow BlurWindow2;

        /// <summary>
        /// Reused between renders and replaced only when the popup size changes. DoRender works
        /// through a local copy of this reference. OnFormClosed and Dispose set it to null, which
        /// makes the next LayeredOpacity change do a full render.
        /// </summary>
        private Bitmap32 Buffer_Careful = null;

        /// <summary>
        /// Set by DoRender when it returns early because PerformedFirstRender is true and the size
        /// matches the last render. The LayeredOpacity setter reads it to decide whether to call
        /// DoRender again.
        /// </summary>
        public bool SkippedRenderDueToHidden = false;
        public bool PerformedFirstRender = false;

        /// <summary>
        /// A boxed cache for FramePadding. It is null until first read and is cleared whenever
        /// ShowInnerFrame changes.
        /// </summary>
        private object _FramePadding = null;

        #endregion

        #region Native constants

        /// <summary>
        /// Used with SetWindowLong to set a window's owner, which builds the chain that keeps these
        /// windows stacked together.
        /// </summary>
        private const uint GWL_HWNDPARENT = 0xFFFFFFF8;
        /// <summary>
        /// The DWM attribute that keeps the popup out of the Aero Peek preview. Initalize sets it
        /// to 1 on the popup only.
        /// </summary>
        private const int DWMWA_EXCLUDED_FROM_PEEK = 12;

        /// <summary>
        /// Style bits assigned in CreateParams.
        /// </summary>
        private const int WS_POPUP = unchecked((int)0x80000000);
        private const int WS_EX_TOPMOST = 0x8;
        private const int WS_EX_TOOLWINDOW = 0x80;
        private const int WS_EX_LAYERED = 0x80000;
        private const int WS_EX_NOACTIVATE = 0x8000000;

        /// <summary>
        /// Used by VisibleInternal. SW_SHOWNA shows a window without activating it.
        /// </summary>
        private const int SW_HIDE = 0;
        private const int SW_SHOWNA = 4;

        /// <summary>
        /// Handled in WndProc. WM_ACTIVATE_AFTER_UPDATE_BLUR is a message number this class posts
        /// to itself so the blur windows are reordered after a position change has been processed.
        /// </summary>
        private const int WM_WINDOWPOSCHANGING = 0x46;
        private const int WM_WINDOWPOSCHANGED = 0x47;
        private const int WM_DWMCOMPOSITIONCHANGED = 0x31E;
        private const int WM_ACTIVATE_AFTER_UPDATE_BLUR = 0x59B;

        #endregion

        #region Constructors

        /// <summary>
        /// Each constructor calls Initalize before LoadStyle. Initalize reads Handle, which creates
        /// the native window, so the owner chain exists before any bounds are set.
        /// </summary>
        public GlassPopup()
        {
            Initalize();
            LoadStyle();
        }

        /// <summary>
        /// Constructor takes handle as the starting blur surface
        /// </summary>
        public GlassPopup(IntPtr Child)
        {
            Initalize();
            LoadStyle();

            // Child becomes owned by this popup, so Windows keeps it stacked above the popup.
            SetChildWindow(Child);
        }

        /// <summary>
        /// Constructor takes size as the initial blur window size
        /// </summary>
        public GlassPopup(int StartingWidth, int StartingHeight) : this(new Size(StartingWidth, StartingHeight))
        {
        }

        /// <summary>
        /// Constructor takes size as the initial blur window size
        /// </summary>
        public GlassPopup(Size StartingSize)
        {
            Initalize();
            LoadStyle();

            // Centers the requested size in the primary screen's working area. With a working area
            // of (0,0,1920,1040) and a size of 400x300, the bounds become (760,370,400,300).
            // Because the size differs from the empty starting bounds, the setter computes the
            // frame and content rectangles and renders.
            LayeredBounds = new Rectangle
            (
                Screen.PrimaryScreen.WorkingArea.X + (Screen.PrimaryScreen.WorkingArea.Width - StartingSize.Width) / 2,
                Screen.PrimaryScreen.WorkingArea.Y + (Screen.PrimaryScreen.WorkingArea.Height - StartingSize.Height) / 2,
                StartingSize.Width, StartingSize.Height
            );
        }

        /// <summary>
        /// Constructor takes bounds for initial starting blur position
        /// </summary>
        public GlassPopup(Rectangle StartingBounds)
        {
            Initalize();
            LoadStyle();

            // If StartingBounds equals the empty starting rectangle, the setter returns without
            // computing anything or rendering.
            LayeredBounds = StartingBounds;
        }

        public void Initalize()
        {
            // The null checks mean a repeated call keeps the existing blur windows. It still
            // reapplies ownership, styles and the peek attribute, and calls SetupDragDrop again.
            if (BlurWindow == null)
            {
                BlurWindow = new BlurBackroundWindow(this, Handle);
            }

            if (BlurWindow2 == null)
            {
                // BlurWindow2 is given BlurWindow's handle, just as BlurWindow is given the
                // popup's handle.
                BlurWindow2 = new BlurBackroundWindow(this, BlurWindow.Handle);
            }

            if (BlurWindow2 == null)
            {
                if (BlurWindow != null)
                {
                    Win32.SetWindowLong(Handle, GWL_HWNDPARENT, (uint)(int)BlurWindow.Handle);
                    if (!FlyoutServices.Wrappers.OwnerChangingDisabled)
                    {
                        Win32.SetWindowLong(BlurWindow.Handle, GWL_HWNDPARENT, (uint)(int)Win32.FindWindow("TaskListThumbnailWnd", ""));
                    }
                }
                else
                {
                    if (!FlyoutServices.Wrappers.OwnerChangingDisabled)
                    {
                        Win32.SetWindowLong(Handle, GWL_HWNDPARENT, (uint)(int)Win32.FindWindow("TaskListThumbnailWnd", ""));
                    }
                }
            }
            else
            {
                // Builds the chain popup → BlurWindow → BlurWindow2. An owned window always stays
                // above its owner, so the popup draws over the first blur layer, and the first
                // blur layer over the second.
                Win32.SetWindowLong(Handle, GWL_HWNDPARENT, (uint)(int)BlurWindow.Handle);
                Win32.SetWindowLong(BlurWindow.Handle, GWL_HWNDPARENT, (uint)(int)BlurWindow2.Handle);

                // When FlyoutServices.Wrappers.OwnerChangingDisabled is set, the chain is not
                // attached to the taskbar's TaskListThumbnailWnd window.
                if (!FlyoutServices.Wrappers.OwnerChangingDisabled)
                {
                    Win32.SetWindowLong(BlurWindow2.Handle, GWL_HWNDPARENT, (uint)(int)Win32.FindWindow("TaskListThumbnailWnd", ""));
                }
            }

            // The attribute value is passed as a 4-byte int.
            int ExcludedFromPeek = 1;
            Win32.DwmSetWindowAttribute(Handle, DWMWA_EXCLUDED_FROM_PEEK, ref ExcludedFromPeek, 4);

            // The blur windows get the same TopMost and taskbar settings below, so none of the
            // three shows up as a taskbar button.
            TopMost = true;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;

            if (BlurWindow != null)
            {
                BlurWindow.TopMost = true;
                BlurWindow.ShowInTaskbar = false;
            }

            if (BlurWindow2 != null)
            {
                BlurWindow2.TopMost = true;
                BlurWindow2.ShowInTaskbar = false;
            }

            SetupDragDrop();
        }

        /// <summary>
        /// Accepts drags only so it can refuse them: DragEnter and DragOver report
        /// DragDropEffects.None, and DragDrop does nothing, so items dragged over the popup are
        /// shown as not droppable.
        /// </summary>
        private void SetupDragDrop()
        {
            AllowDrop = true;
            DragEnter += GlassPopup_DragOver;
            DragOver += GlassPopup_DragOver;
            this.DragDrop += (e, g) => { };
        }

        private void GlassPopup_DragOver(object sender, DragEventArgs e)
        {
            e.Effect = DragDropEffects.None;
        }

        /// <summary>
        /// Makes Child an owned window of this popup through GWL_HWNDPARENT, so it stays above the
        /// popup in z-order.
        /// </summary>
        public void SetChildWindow(IntPtr Child)
        {
            Win32.SetWindowLong(Child, GWL_HWNDPARENT, (uint)(int)Handle);
        }

        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }

        /// <summary>
        /// Style is assigned rather than combined with base.CreateParams, so only WS_POPUP remains.
        /// The extended styles make the window layered, keep it out of Alt+Tab as a tool window and
        /// make it topmost. WS_EX_NOACTIVATE is added only while PopupsAreNoActivate is true.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;

                cp.Style = WS_POPUP;
                cp.ExStyle = WS_EX_LAYERED | WS_EX_TOOLWINDOW | WS_EX_TOPMOST;

                if (PopupsAreNoActivate) cp.ExStyle |= WS_EX_NOACTIVATE;

                return cp;
            }
        }

        #endregion

        #region Skinning

        /// <summary>
        /// Returns the inner-frame definition when ShowInnerFrame is true and the plain one
        /// otherwise. FramePadding and UpdateGlassBounds read paddings only through this property.
        /// </summary>
        private DialogDefinition BackgroundPaddingUse
        {
            get
            {
                if (_ShowInnerFrame)
                    return BackgroundPadding2;
                else
                    return BackgroundPadding;
            }
        }

        /// <summary>
        /// Gets the size of the frame around the content region
        /// </summary>
        public Padding FramePadding
        {
            // Each side is the inner frame padding plus the outer glow padding of the active
            // definition; for example, an inner left of 6 and a glow left of 10 give a left of 16.
            // The value is computed on first read and cached until ShowInnerFrame changes.
            get
            {
                if (_FramePadding != null)
                    return (Padding)_FramePadding;

                if (!ImagesLoaded) LoadStyle();

                _FramePadding = new Padding
                                (
                                    BackgroundPaddingUse.InnerFramePadding.Left + BackgroundPaddingUse.OuterGlowPadding.Left,
                                    BackgroundPaddingUse.InnerFramePadding.Top + BackgroundPaddingUse.OuterGlowPadding.Top,
                                    BackgroundPaddingUse.InnerFramePadding.Right + BackgroundPaddingUse.OuterGlowPadding.Right,
                                    BackgroundPaddingUse.InnerFramePadding.Bottom + BackgroundPaddingUse.OuterGlowPadding.Bottom
                                );

                return (Padding)_FramePadding;
            }
        }

        /// <summary>
        /// Fills every static skin field. Arrow bitmaps come from LoadSkinImage and the two padding
        /// definitions from LoadSkinDefinition, and all paths are relative to Utils.CurrentFolder.
        /// </summary>
        private static void LoadStyle()
        {
            if (ImagesLoaded) return;
            ImagesLoaded = true;

            BackgroundImage = SkinFactory.LoadSkinBitmap(Path.Combine(Utils.CurrentFolder, "Skin\\Popup\\Bin.png"), Path.Combine(Utils.CurrentFolder, "Skin\\Popup\\BinMargin.xml"));
            BackgroundImage2 = SkinFactory.LoadSkinBitmap(Path.Combine(Utils.CurrentFolder, "Skin\\Popup\\Bin2.png"), Path.Combine(Utils.CurrentFolder, "Skin\\Popup\\BinMargin.xml"));
            BackgroundImageBlurMask = SkinFactory.LoadSkinBitmap(Path.Combine(Utils.CurrentFolder, "Skin\\Popup\\Bin_Mask.png"), Path.Combine(Utils.CurrentFolder, "Skin\\Popup\\BinMargin.xml"));

            // None and Fill are stored explicitly as null so that lookups with those values find a
            // key.
            ArrowImages[DockStyle.None] = null;
            ArrowImages[DockStyle.Fill] = null;
            ArrowImages[DockStyle.Left] = LoadSkinImage(DockStyle.Left, false);
            ArrowImages[DockStyle.Right] = LoadSkinImage(DockStyle.Right, false);
            ArrowImages[DockStyle.Top] = LoadSkinImage(DockStyle.Top, false);
            ArrowImages[DockStyle.Bottom] = LoadSkinImage(DockStyle.Bottom, false);

            ArrowImagesBlurMasks[DockStyle.None] = null;
            ArrowImagesBlurMasks[DockStyle.Fill] = null;
            ArrowImagesBlurMasks[DockStyle.Left] = LoadSkinImage(DockStyle.Left, true);
            ArrowImagesBlurMasks[DockStyle.Right] = LoadSkinImage(DockStyle.Right, true);
            ArrowImagesBlurMasks[DockStyle.Top] = LoadSkinImage(DockStyle.Top, true);
            ArrowImagesBlurMasks[DockStyle.Bottom] = LoadSkinImage(DockStyle.Bottom, true);

            BackgroundPadding = LoadSkinDefinition(false);
            BackgroundPadding2 = LoadSkinDefinition(true);
        }

        /// <summary>
        /// Maps an edge to its arrow file, and swaps ".png" for "_Mask.png" when MaskImage is set.
        /// Any edge with no mapping keeps an empty path and fails File.Exists, so a missing file,
        /// an unmapped edge or any exception returns null, and the caller then draws no arrow for
        /// that edge.
        /// </summary>
        private static Bitmap LoadSkinImage(DockStyle Edge, bool MaskImage)
        {
            Bitmap Result = null;

            try
            {
                string Folder = Path.Combine(Utils.CurrentFolder, "Skin\\Popup");
                string ImageFile = "";

                if (Edge == DockStyle.None) ImageFile = Path.Combine(Folder, "Bin.png");
                else if (Edge == DockStyle.Left) ImageFile = Path.Combine(Folder, "BinArrowL.png");
                else if (Edge == DockStyle.Right) ImageFile = Path.Combine(Folder, "BinArrowR.png");
                else if (Edge == DockStyle.Top) ImageFile = Path.Combine(Folder, "BinArrowU.png");
                else if (Edge == DockStyle.Bottom) ImageFile = Path.Combine(Folder, "BinArrowD.png");

                if (MaskImage)
                    ImageFile = ImageFile.Replace(".png", "_Mask.png");

                if (File.Exists(ImageFile))
                {
                    // allow GDI system to release file as we alreaey have a memory copy
                    using (Bitmap FileImage = new Bitmap(ImageFile))
                        Result = ImageResizing.DuplicateImage(FileImage);
                }
            }
            catch { }

            return Result;
        }

        /// <summary>
        /// Reads BinDefinition2.xml for the inner-frame layout and BinDefinition.xml otherwise. An
        /// exception or a null result gives a default DialogDefinition, so callers never receive
        /// null.
        /// </summary>
        private static DialogDefinition LoadSkinDefinition(bool InnerFrameDefinition)
        {
            DialogDefinition Result = new DialogDefinition();

            try
            {
                string Folder = Path.Combine(Utils.CurrentFolder, "Skin\\Popup");
                string DefinitionFile = Path.Combine(Folder, "BinDefinition.xml");
                if (InnerFrameDefinition)
                    DefinitionFile = Path.Combine(Folder, "BinDefinition2.xml");

                Result = (DialogDefinition)ObjectSerializer.Deserialize(typeof(DialogDefinition), DefinitionFile);
            }
            catch { }

            if (Result == null) Result = new DialogDefinition();

            return Result;
        }

        #endregion

        #region Glass properties

        /// <summary>
        /// The arrow side. Fill is rejected by the setter, and None means no arrow.
        /// </summary>
        private DockStyle _ArrowLocation = DockStyle.None;
        private Point _ArrowTarget = new Point();
        /// <summary>
        /// The bounds at the end of the last completed render. Location-only moves keep its
        /// location in step. DoRender compares its size to decide whether to skip, and uses it to
        /// size the erase strips.
        /// </summary>
        private Rectangle _LayeredBounds_LastRender = new Rectangle(0, 0, 0, 0);
        private Rectangle _LayeredBounds = new Rectangle(0, 0, 0, 0);
        private double _DoubleBlurOpacity = 0;
        private double _LayeredOpacity = 1;
        /// <summary>
        /// Both rectangles are relative to the popup's top-left corner and are recomputed only by
        /// UpdateGlassBounds.
        /// </summary>
        private Rectangle _FrameBounds = new Rectangle();
        private Rectangle _ContentBounds = new Rectangle();

        public DockStyle ArrowLocation
        {
            get { return _ArrowLocation; }
            // Fill and repeated values are ignored. Any other change re-renders, because the arrow
            // bitmap, its position and the region are derived from this value.
            set
            {
                if (value == DockStyle.Fill) return;
                if (value == this.ArrowLocation) return;
                _ArrowLocation = value;
                DoRender();
            }
        }

        public Point ArrowTarget
        {
            get { return _ArrowTarget; }
            // Compared against LayeredBounds, so it is in the same screen coordinates. Changing it
            // re-renders only when an arrow side is set.
            set
            {
                if (value == _ArrowTarget) return;
                _ArrowTarget = value;

                if (ArrowLocation != DockStyle.None)
                    DoRender();
            }
        }

        /// <summary>
        /// Gives the arrow bitmap's top-left corner inside the popup. Along the arrow's edge, the
        /// arrow is centered on the target and clamped to 2 pixels inside ContentBounds. Across the
        /// edge, it is pinned to the popup's outer side. For example, a Bottom arrow 20 wide,
        /// LayeredBounds.X of 100 and a target X of 250 give x = 250 - 100 - 10 = 140. With content
        /// spanning 16..300, the allowed range is 18..278, so x stays 140 and y becomes the popup
        /// height minus the arrow height. If either bitmap is missing, the result is (0,0).
        /// </summary>
        private Point ArrowTargetRelative
        {
            get
            {
                Bitmap Arrow = ArrowImages[ArrowLocation];
                Bitmap Mask = ArrowImagesBlurMasks[ArrowLocation];

                int x = 0;
                int y = 0;

                if (Arrow != null && Mask != null)
                {
                    if (ArrowLocation == DockStyle.Top || ArrowLocation == DockStyle.Bottom)
                    {
                        x = ArrowTarget.X - LayeredBounds.X - (Arrow.Width / 2);

                        if (x < ContentBounds.Left + 2)
                            x = ContentBounds.Left + 2;

                        if (x > ContentBounds.Right - Arrow.Width - 2)
                            x = ContentBounds.Right - Arrow.Width - 2;
                    }
                    else
                    {
                        y = ArrowTarget.Y - LayeredBounds.Y - (Arrow.Height / 2);

                        if (y < ContentBounds.Top + 2)
                            y = ContentBounds.Top + 2;

                        if (y > ContentBounds.Bottom - Arrow.Height - 2)
                            y = ContentBounds.Bottom - Arrow.Height - 2;
                    }
                    if (ArrowLocation == DockStyle.Top) y = 0;
                    else if (ArrowLocation == DockStyle.Bottom) y = this.LayeredBounds.Height - Arrow.Height;
                    else if (ArrowLocation == DockStyle.Left) x = 0;
                    else if (ArrowLocation == DockStyle.Right) x = this.LayeredBounds.Width - Arrow.Width;
                }

                return new Point(x, y);
            }
        }

        /// <summary>
        /// For a Top or Bottom arrow this is the arrow's X, otherwise its Y. LockUpdating and
        /// UnlockUpdating compare it to tell whether the arrow has slid along its edge.
        /// </summary>
        private int ArrowTargetRelativeAlongEdge
        {
            get
            {
                if (ArrowLocation == DockStyle.Top || ArrowLocation == DockStyle.Bottom)
                    return ArrowTargetRelative.X;
                else
                    return ArrowTargetRelative.Y;
            }
        }

        /// <summary>
        /// Gets or sets the location and size of the window according to glass equivalent
        /// </summary>
        public Rectangle LayeredBounds
        {
            get { return _LayeredBounds; }
            // A size change recomputes the frame and content rectangles and renders. A pure move
            // renders only when it shifts the popup along the arrow's edge, because the arrow's
            // relative position depends on that coordinate. For example, with a Bottom arrow,
            // changing X renders while changing only Y takes the fast location-only path. With no
            // arrow, every pure move takes the fast path.
            set
            {
                if (_LayeredBounds == value) return;

                if (_LayeredBounds.Size != value.Size)
                    UpdateGlassBounds(value);
                else if (_LayeredBounds.Location != value.Location)
                {
                    if
                    (
                        (ArrowLocation == DockStyle.Top || ArrowLocation == DockStyle.Bottom) &&
                        value.Location.X != _LayeredBounds.Location.X
                    )
                        UpdateGlassBounds(value);
                    else if
                    (
                        (ArrowLocation == DockStyle.Left || ArrowLocation == DockStyle.Right) &&
                        value.Location.Y != _LayeredBounds.Location.Y
                    )
                        UpdateGlassBounds(value);
                    else
                        UpdateGlassLocationOnly(value.Location);
                }
            }
        }

        public double DoubleBlurOpacity
        {
            get { return _DoubleBlurOpacity; }
            set
            {
                // The equality test runs before the snap below, so values within 0.01 of 0 or 1
                // are stored as exactly 0 or 1 only after being accepted as a change.
                if (_DoubleBlurOpacity == value) return;
                _DoubleBlurOpacity = value;

                if (_DoubleBlurOpacity < 1 && _DoubleBlurOpacity > 0.99) _DoubleBlurOpacity = 1;
                if (_DoubleBlurOpacity > 0 && _DoubleBlurOpacity < 0.01) _DoubleBlurOpacity = 0;

                // BlurWindow2's effective opacity is the product of both values; for example, 0.8
                // × 0.5 gives 0.4. Calls from other threads are marshalled with BeginInvoke, and
                // any failure is ignored.
                if (BlurWindow2 != null)
                {
                    try
                    {
                        if (BlurWindow2.InvokeRequired)
                            BlurWindow2.BeginInvoke((MethodInvoker)delegate
                            {
                                try
                                {
                                    BlurWindow2.Opacity = (_LayeredOpacity * _DoubleBlurOpacity);
                                }
                                catch { }
                            }
                            );
                        else
                        {
                            BlurWindow2.Opacity = (_LayeredOpacity * _DoubleBlurOpacity);
                        }
                    }
                    catch { }
                }
            }
        }

        public double LayeredOpacity
        {
            get { return _LayeredOpacity; }
            set
            {
                // Snapped like DoubleBlurOpacity. BlurWindow takes this value directly, and
                // BlurWindow2 takes it multiplied by DoubleBlurOpacity.
                if (_LayeredOpacity == value) return;
                _LayeredOpacity = value;

                if (_LayeredOpacity < 1 && _LayeredOpacity > 0.99) _LayeredOpacity = 1;
                if (_LayeredOpacity > 0 && _LayeredOpacity < 0.01) _LayeredOpacity = 0;

                if (BlurWindow != null)
                {
                    try
                    {
                        if (BlurWindow.InvokeRequired)
                            BlurWindow.BeginInvoke((MethodInvoker)delegate
                            {
                                try
                                {
                                    BlurWindow.Opacity = _LayeredOpacity;
                                }
                                catch { }
                            }
                            );
                        else
                            BlurWindow.Opacity = _LayeredOpacity;
                    }
                    catch { }
                }

                if (BlurWindow2 != null)
                {
                    try
                    {
                        if (BlurWindow2.InvokeRequired)
                            BlurWindow2.BeginInvoke((MethodInvoker)delegate
                            {
                                try
                                {
                                    BlurWindow2.Opacity = (_LayeredOpacity * _DoubleBlurOpacity);
                                }
                                catch { }
                            }
                            );
                        else
                        {
                            BlurWindow2.Opacity = (_LayeredOpacity * _DoubleBlurOpacity);
                        }
                    }
                    catch { }
                }

                // When a render was skipped and the popup is becoming visible, or no buffer exists
                // yet, a full render runs. Otherwise the existing buffer is reused and only its
                // opacity is updated.
                if (SkippedRenderDueToHidden && _LayeredOpacity != 0)
                    DoRender();
                else
                {
                    if (Buffer_Careful == null)
                    {
                        DoRender();
                    }
                    else
                        UpdateOpacityOnly(Buffer_Careful, this.LayeredBounds.Location, _LayeredOpacity);
                }
            }
        }

        /// <summary>
        /// Gets the actual UI client space of the window
        /// </summary>
        public Rectangle ContentBounds
        {
            get
            {
                return _ContentBounds;
            }
        }

        /// <summary>
        /// The getter clamps negative width or height in the stored field itself, then offsets a
        /// copy by the popup's screen location. The setter converts a screen content rectangle into
        /// LayeredBounds, which may resize and render.
        /// </summary>
        public Rectangle ContentBoundsAbsolute
        {
            get
            {
                if (_ContentBounds.Width < 0) _ContentBounds.Width = 0;
                if (_ContentBounds.Height < 0) _ContentBounds.Height = 0;

                Rectangle Result = new Rectangle(_ContentBounds.Location, _ContentBounds.Size);
                Result.Offset(_LayeredBounds.Location);
                return Result;
            }
            set
            {
                LayeredBounds = ContentBoundsToFrameBounds(value);
            }
        }

        /// <summary>
        /// Grows the content rectangle by FramePadding on every side, then shifts it by the padding
        /// on the arrow side. With 16 on all sides, a Bottom arrow and content (100,100,200,150),
        /// the result is first (84,84,232,182), and then Y becomes 68. FrameBoundsToContentBounds
        /// applies the reverse steps.
        /// </summary>
        private Rectangle ContentBoundsToFrameBounds(Rectangle ContentBounds)
        {
            Rectangle Result = ContentBounds;

            Result.X = Result.X - FramePadding.Left;
            Result.Y = Result.Y - FramePadding.Top;
            Result.Width = Result.Width + FramePadding.Horizontal;
            Result.Height = Result.Height + FramePadding.Vertical;

            if (ArrowLocation == DockStyle.Bottom) Result.Y = Result.Y - FramePadding.Bottom;
            else if (ArrowLocation == DockStyle.Top) Result.Y = Result.Y + FramePadding.Top;
            else if (ArrowLocation == DockStyle.Right) Result.X = Result.X - FramePadding.Right;
            else if (ArrowLocation == DockStyle.Left) Result.X = Result.X + FramePadding.Left;

            return Result;
        }

        /// <summary>
        /// The reverse of ContentBoundsToFrameBounds, except that width and height are clamped at
        /// zero. A frame smaller than its padding therefore does not round-trip exactly.
        /// OnMouseMove uses this to turn proposed frame bounds into the rectangle passed to
        /// ResizeRequest.
        /// </summary>
        private Rectangle FrameBoundsToContentBounds(Rectangle FrameBounds)
        {
            Rectangle Result = FrameBounds;

            Result.X = Result.X + FramePadding.Left;
            Result.Y = Result.Y + FramePadding.Top;
            Result.Width = Result.Width - FramePadding.Horizontal;
            Result.Height = Result.Height - FramePadding.Vertical;

            if (Result.Width < 0) Result.Width = 0;
            if (Result.Height < 0) Result.Height = 0;

            if (ArrowLocation == DockStyle.Bottom) Result.Y = Result.Y + FramePadding.Bottom;
            else if (ArrowLocation == DockStyle.Top) Result.Y = Result.Y - FramePadding.Top;
            else if (ArrowLocation == DockStyle.Right) Result.X = Result.X + FramePadding.Right;
            else if (ArrowLocation == DockStyle.Left) Result.X = Result.X - FramePadding.Left;

            return Result;
        }

        /// <summary>
        /// The frame rectangle is the popup minus the outer glow, and the content rectangle is the
        /// frame minus the inner frame, both relative to the popup. For example, a 300x200 popup
        /// with a glow of 10 and an inner frame of 6 gives a frame of (10,10,280,180) and content
        /// of (16,16,268,168).
        /// </summary>
        private void UpdateGlassBounds(Rectangle NewBounds)
        {
            _LayeredBounds = NewBounds;

            _FrameBounds = new Rectangle
            (
                BackgroundPaddingUse.OuterGlowPadding.Left,
                BackgroundPaddingUse.OuterGlowPadding.Top,
                _LayeredBounds.Width - BackgroundPaddingUse.OuterGlowPadding.Horizontal,
                _LayeredBounds.Height - BackgroundPaddingUse.OuterGlowPadding.Vertical
            );

            _ContentBounds = new Rectangle
            (
                _FrameBounds.Left + BackgroundPaddingUse.InnerFramePadding.Left,
                _FrameBounds.Top + BackgroundPaddingUse.InnerFramePadding.Top,
                _FrameBounds.Width - BackgroundPaddingUse.InnerFramePadding.Horizontal,
                _FrameBounds.Height - BackgroundPaddingUse.InnerFramePadding.Vertical
            );

            DoRender();
        }

        /// <summary>
        /// Also moves the last-render rectangle, so DoRender's size comparison and erase strips
        /// stay consistent after a move. While updates are locked, only the stored rectangles
        /// change, and UnlockUpdating performs the actual move later.
        /// </summary>
        private void UpdateGlassLocationOnly(Point NewLocation)
        {
            _LayeredBounds = new Rectangle(NewLocation, _LayeredBounds.Size);
            _LayeredBounds_LastRender = new Rectangle(NewLocation, _LayeredBounds_LastRender.Size);

            if (_UpdatingLocked) return;

            // this is a nice clean fast call to only update location in the event that there is no size change
            UpdatePositionOnly(NewLocation);
            Bounds = LayeredBounds;
            if (BlurWindow != null) try { BlurWindow.Bounds = LayeredBounds; }
                catch { }
            if (BlurWindow2 != null) try { BlurWindow2.Bounds = LayeredBounds; }
                catch { }
            if (LayeredWindowMovedSized != null) LayeredWindowMovedSized(this, new EventArgs());
        }

        /// <summary>
        /// While true, both DoRender and the fast location path return without touching any window.
        /// </summary>
        bool _UpdatingLocked = false;

        /// <summary>
        /// Avoids any live updates between moment of function call and UnlockUpdates
        /// </summary>
        public void LockUpdating()
        {
            // Not reference-counted: a nested Lock is ignored, and the first UnlockUpdating ends
            // the lock. The snapshot taken here is compared at unlock time.
            if (_UpdatingLocked) return;

            _UpdatingLocked = true;
            _BeforeLock_ArrowTargetRelativeAlongEdge = ArrowTargetRelativeAlongEdge;

            _BeforeLock_ArrowLocation = ArrowLocation;
            _BeforeLock_LayeredBounds = LayeredBounds;
        }

        int _BeforeLock_ArrowTargetRelativeAlongEdge = 0;
        DockStyle _BeforeLock_ArrowLocation = DockStyle.None;
        Rectangle _BeforeLock_LayeredBounds = new Rectangle();

        /// <summary>
        /// Renders when the arrow's offset along its edge, the arrow side or the size has changed
        /// since LockUpdating. Otherwise it does a fast move if only the location changed, and
        /// nothing at all if nothing changed.
        /// </summary>
        public void UnlockUpdating()
        {
            if (!_UpdatingLocked) return;

            _UpdatingLocked = false;

            bool SizeArrowChanged = false;

            if (!SizeArrowChanged)
                SizeArrowChanged |= !(_BeforeLock_ArrowTargetRelativeAlongEdge == ArrowTargetRelativeAlongEdge);

            if (!SizeArrowChanged)
                SizeArrowChanged |= !(_BeforeLock_ArrowLocation == ArrowLocation);

            if (!SizeArrowChanged)
                SizeArrowChanged |= _BeforeLock_LayeredBounds.Size != LayeredBounds.Size;

            if (SizeArrowChanged)
                DoRender();
            if (!SizeArrowChanged)
            {
                if (_BeforeLock_LayeredBounds.Location != LayeredBounds.Location)
                    UpdateGlassLocationOnly(LayeredBounds.Location);
            }
        }

        #endregion

        #region Events and event delegation

        /// <summary>
        /// In the ResizeRequest raised from OnMouseMove, NewBounds is a content rectangle, not
        /// frame bounds.
        /// </summary>
        public delegate void PopupBoundsChangeRequest(object Sender, Rectangle NewBounds);

        /// <summary>
        /// Raised at the end of every completed render and every fast location move.
        /// </summary>
        public event EventHandler LayeredWindowMovedSized;

        #endregion

        #region Rendering

        /// <summary>
        /// Draws the glass popup window
        /// </summary>
        private void DoRender()
        {
            // A locked, zero-width or zero-height popup is not drawn, and the last-render
            // rectangle is left as it was.
            if (_UpdatingLocked) return;
            if (LayeredBounds.Height <= 0) return;
            if (LayeredBounds.Width <= 0) return;
            // Once PerformedFirstRender is true, a request at the same size as the last render is
            // skipped and recorded in SkippedRenderDueToHidden.
            if (PerformedFirstRender && _LayeredBounds_LastRender.Size == _LayeredBounds.Size)
            {
                SkippedRenderDueToHidden = true;
                return;
            }
            else
            {
                SkippedRenderDueToHidden = false;
            }

            // Each freezer is created and hooked to FormClosed only once, because these branches
            // run only while the field is null.
            if (FreezerX == null)
            {
                FreezerX = new ScreenFreezer();
                FormClosed += (object e, FormClosedEventArgs g) => { try { FreezerX.Close(); } catch { } };
            }

            if (FreezerY == null)
            {
                FreezerY = new ScreenFreezer();
                FormClosed += (object e, FormClosedEventArgs g) => { try { FreezerY.Close(); } catch { } };
            }

            try
            {
                // Calls from other threads are re-queued on the UI thread with BeginInvoke.
                // Everything from here on runs on the popup's own thread.
                if (IsDisposed) return;
                if (InvokeRequired) { try { this.BeginInvoke((MethodInvoker)delegate { DoRender(); }); } catch { } ; return; }
            }
            catch { return; }

            // The whole popup in its own coordinates, used as the destination for the skin images.
            var AllBoundsRelative = new Rectangle(0, 0, LayeredBounds.Width, LayeredBounds.Height);

            // only create new buffer if current buffer doesnt exist or is wrong size
            var Buffer_Careful_COPY = Buffer_Careful;
            if (Buffer_Careful_COPY == null || Buffer_Careful_COPY.Size != LayeredBounds.Size)
            {
                Buffer_Careful = new Bitmap32(LayeredBounds.Size.Width, LayeredBounds.Size.Height, true);
                Buffer_Careful_COPY = Buffer_Careful;
            }

            if (Buffer_Careful_COPY == null) return;
            if (Buffer_Careful_COPY.Bitmap == null)
            {
                return;
            }

            // The arrow is drawn only when both the arrow bitmap and its mask exist for the
            // current side.
            Bitmap Arrow = ArrowImages[ArrowLocation];
            Bitmap Mask = ArrowImagesBlurMasks[ArrowLocation];
            Point Arrow_Position = new Point();
            bool DoArrow = false;
            if (Arrow != null && Mask != null)
            {
                DoArrow = true;
                Arrow_Position = ArrowTargetRelative;
            }

            Region TmpRgn = null;
            // First pass: the mask images are drawn onto the cleared buffer only to derive the
            // blur region. The same buffer is cleared again below before the visible image is
            // drawn.
            using (var g = System.Drawing.Graphics.FromImage(Buffer_Careful_COPY.Bitmap))
            {
                g.Clear(Color.Transparent);

                // Draw dubby image first
                BackgroundImageBlurMask.Draw(g, AllBoundsRelative);

                // Draw dubby arrow first
                if (DoArrow && Mask != null) g.DrawImage(Mask, new Rectangle(Arrow_Position.X, Arrow_Position.Y, Mask.Width, Mask.Height), 0, 0, Mask.Width, Mask.Height, GraphicsUnit.Pixel);
            }

            // Converts the mask drawing into a Region in popup coordinates. This region later
            // becomes the blur-behind area, or the solid fill area when composition is off.
            TmpRgn = Algorithms.BitmapToRegion(Buffer_Careful_COPY.Bitmap);
            // exclude content region, so user can move inside us.
            if (ShowInnerFrame && TmpRgn != null) TmpRgn.Exclude(ContentBounds);

            // Erase rectangles in screen coordinates. They start as the current bounds and are
            // widened below when a previous render exists.
            Rectangle LayeredBoundsDeletion = LayeredBounds;
            Rectangle LayeredBoundsDeletion_V = LayeredBounds;
            Rectangle LayeredBoundsDeletion_H = LayeredBounds;

            // DeleteBoundsY is set while dragging a left or right edge, and DeleteBoundsX while
            // dragging a top or bottom edge.
            var DeleteBoundsY = (SizeMode & SizeModeStyle.Left) == SizeModeStyle.Left || (SizeMode & SizeModeStyle.Right) == SizeModeStyle.Right;
            var DeleteBoundsX = (SizeMode & SizeModeStyle.Top) == SizeModeStyle.Top || (SizeMode & SizeModeStyle.Bottom) == SizeModeStyle.Bottom;

            // Provide additional offscreen bitmap erasure if any popup size changed at all, inorder to 'clean' artifacting left from blur rendering.
            if (!_LayeredBounds_LastRender.IsEmpty)
            {
                LayeredBoundsDeletion = Rectangle.Union(LayeredBoundsDeletion, _LayeredBounds_LastRender);

                int HeightDifference = Math.Abs(_LayeredBounds_LastRender.Height - LayeredBounds.Height);
                int WidthDifference = Math.Abs(_LayeredBounds_LastRender.Width - LayeredBounds.Width);

                LayeredBoundsDeletion_H = new Rectangle(LayeredBoundsDeletion.Right - WidthDifference, LayeredBoundsDeletion.Top, WidthDifference, LayeredBoundsDeletion.Height);
                LayeredBoundsDeletion_V = new Rectangle(LayeredBoundsDeletion.Left, LayeredBoundsDeletion.Bottom - HeightDifference, LayeredBoundsDeletion.Width, HeightDifference);


                if (DeleteBoundsY)
                {
                    LayeredBoundsDeletion.Inflate(20, 0);
                    LayeredBoundsDeletion_H.Inflate(20, 0);
                }
                if (DeleteBoundsX)
                {
                    LayeredBoundsDeletion.Inflate(0, 20);
                    LayeredBoundsDeletion_V.Inflate(0, 20);
                }
            }

            // Applies only during an edge resize, not a whole-body drag, with composition on and
            // the popup visible at nonzero opacity. When both axes are involved, FreezerX alone
            // covers the whole union. Otherwise each freezer covers its own strip until the end of
            // the render.
            if (SizeModeActive && SizeMode != (SizeModeStyle.Left | SizeModeStyle.Top | SizeModeStyle.Right | SizeModeStyle.Bottom))
            {
                if (DWM.IsCompositionEnabled)
                {
                    if (this.LayeredOpacity > 0 && Visible)
                    {
                        if (DeleteBoundsY && DeleteBoundsX)
                            FreezerX.Enable(Buffer_Careful, LayeredBoundsDeletion);
                        else
                        {
                            if (DeleteBoundsY)
                                FreezerX.Enable(Buffer_Careful, LayeredBoundsDeletion_H);

                            if (DeleteBoundsX)
                                FreezerY.Enable(Buffer_Careful, LayeredBoundsDeletion_V);
                        }
                    }
                }
            }

            using (var g = Graphics.FromImage(Buffer_Careful_COPY.Bitmap))
            {
                // Clears to an alpha of 1 rather than 0, so the whole rectangle keeps a nonzero
                // per-pixel alpha. This matters for layered-window hit testing, which passes
                // through pixels with an alpha of 0.
                g.Clear(Color.FromArgb(1, 0, 0, 0));

                // Without composition there is no blur, so the mask-shaped region is filled with
                // an opaque color behind the skin.
                if (!DWM.IsCompositionEnabled && TmpRgn != null)
                    using (var Brush = new SolidBrush(System.Drawing.Color.FromArgb(255, 167, 192, 220))) g.FillRegion(Brush, TmpRgn);

                // With composition, SourceCopy makes the skin's own alpha replace the
                // near-transparent fill instead of blending with it, so the blur shows through
                // where the skin is translucent.
                if (DWM.IsCompositionEnabled)
                    g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;

                // Draw non-blurred area
                if (ShowInnerFrame)
                    BackgroundImage2.Draw(g, AllBoundsRelative);
                else
                    BackgroundImage.Draw(g, AllBoundsRelative);

                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;

                // Draw non-blurred arrow over non-blurred image
                if (DoArrow && Arrow != null)
                {
                    // The arrow replaces the pixels under it in the same way. Without composition,
                    // the part of the arrow rectangle inside the mask region is first filled with
                    // the same opaque color, and the arrow is blended over it.
                    g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;

                    if (!DWM.IsCompositionEnabled && TmpRgn != null)
                    {
                        g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
                        using (var TmpRgn2 = new Region(new Rectangle(Arrow_Position.X, Arrow_Position.Y, Arrow.Width, Arrow.Height)))
                        using (var Brush = new SolidBrush(System.Drawing.Color.FromArgb(255, 167, 192, 220)))
                        {
                            TmpRgn2.Intersect(TmpRgn);

                            g.FillRegion(Brush, TmpRgn2);
                        }
                    }

                    g.DrawImage(Arrow, new Rectangle(Arrow_Position.X, Arrow_Position.Y, Arrow.Width, Arrow.Height), 0, 0, Arrow.Width, Arrow.Height, GraphicsUnit.Pixel);

                    g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
                }

                // Runs last in this pass, so anything the callback draws lands on top of the frame
                // and arrow.
                if (Render != null)
                    Render(g, ContentBounds);
            }

            // Demo mode with Ctrl held moves the blur region to a single pixel far offscreen,
            // which effectively removes the blur from the popup.
            if (DemoLayers && ControlPressedLast)
            {
                TmpRgn = new Region(new Rectangle(10000, 10000, 1, 1));
            }

            // Both blur windows receive the same region handle from GetHrgn. A window is made
            // visible only if it is hidden and the popup is visible. The handle is released
            // afterwards, and then both windows are resized to the popup and put back into
            // z-order.
            if (DWM.IsCompositionEnabled && TmpRgn != null)
            {
                using (var g = CreateGraphics())
                {
                    try
                    {
                        var Blur = new DWM.DwmBlurBehind(true, TmpRgn.GetHrgn(g), true);
                        if (BlurWindow != null && !BlurWindow.IsDisposed)
                        {
                            if (!BlurWindow.Visible) BlurWindow.Visible = Visible;
                            DWM.DwmEnableBlurBehindWindow(this.BlurWindow.Handle, ref Blur);
                        }
                        if (BlurWindow2 != null && !BlurWindow2.IsDisposed)
                        {
                            if (!BlurWindow2.Visible) BlurWindow2.Visible = Visible;
                            DWM.DwmEnableBlurBehindWindow(this.BlurWindow2.Handle, ref Blur);
                        }

                        if (Blur.hRgn != IntPtr.Zero)
                            TmpRgn.ReleaseHrgn(Blur.hRgn);

                        Blur.hRgn = IntPtr.Zero;

                        if (BlurWindow != null)
                        {
                            BlurWindow.Bounds = this.LayeredBounds;
                            BlurWindow.UpdateBlurZOrder();
                        }
                        if (BlurWindow2 != null)
                        {
                            BlurWindow2.Bounds = this.LayeredBounds;
                            BlurWindow2.UpdateBlurZOrder();
                        }
                    }
                    catch { }
                }
            }
            else
            {
                // When composition is off or there is no region, both blur windows are hidden.
                if (BlurWindow != null && !BlurWindow.IsDisposed)
                {
                    try
                    {
                        if (BlurWindow.Visible) BlurWindow.Visible = false;
                    }
                    catch { }
                }

                if (BlurWindow2 != null && !BlurWindow2.IsDisposed)
                {
                    try
                    {
                        if (BlurWindow2.Visible) BlurWindow2.Visible = false;
                    }
                    catch { }
                }
            }

            if (TmpRgn != null) TmpRgn.Dispose();

            // Demo mode with Shift held wipes the visible drawing, leaving only the blur layers on
            // screen.
            if (DemoLayers && ShiftPressedLast)
            {
                using (var g = Graphics.FromImage(Buffer_Careful_COPY.Bitmap))
                {
                    g.Clear(System.Drawing.Color.FromArgb(1, 0, 0, 0));
                }
            }

            // Pushes the buffer to the layered window at the current location and opacity, then
            // records these bounds as the last render. This recorded value controls later skips
            // and erase strips.
            Update(Buffer_Careful_COPY, this.LayeredBounds.Location, _LayeredOpacity);
            _LayeredBounds_LastRender = _LayeredBounds;
            try { Bounds = LayeredBounds; }
            catch { }

            if (FreezerX != null) FreezerX.Disable();
            if (FreezerY != null) FreezerY.Disable();

            if (LayeredWindowMovedSized != null) LayeredWindowMovedSized(this, new EventArgs());
        }

        private bool ShiftPressedLast = false;
        private bool ControlPressedLast = false;

        /// <summary>
        /// The getter reports base.Visible. The setter calls ShowWindow directly, so showing never
        /// activates the popup. The blur windows are shown first and only when composition is on,
        /// and otherwise they are hidden. Any failure is ignored.
        /// </summary>
        public bool VisibleInternal
        {
            get
            {
                return base.Visible;
            }
            set
            {
                try
                {
                    if (value && DWM.IsCompositionEnabled)
                    {
                        if (BlurWindow != null) Win32.ShowWindow(BlurWindow.Handle, SW_SHOWNA);
                        if (BlurWindow2 != null) Win32.ShowWindow(BlurWindow2.Handle, SW_SHOWNA);
                    }
                    else
                    {
                        if (BlurWindow != null) Win32.ShowWindow(BlurWindow.Handle, SW_HIDE);
                        if (BlurWindow2 != null) Win32.ShowWindow(BlurWindow2.Handle, SW_HIDE);
                    }

                    if (value) Win32.ShowWindow(Handle, SW_SHOWNA);
                    else Win32.ShowWindow(Handle, SW_HIDE);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Key repeat is ignored through the PressedLast flags, so holding Shift or Ctrl triggers
        /// one re-render for the DemoLayers views.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.ShiftKey && !ShiftPressedLast)
            {
                ShiftPressedLast = true;
                DoRender();
            }

            if (e.KeyCode == Keys.ControlKey && !ControlPressedLast)
            {
                ControlPressedLast = true;
                DoRender();
            }

            base.OnKeyDown(e);
        }

        /// <summary>
        /// Releasing either key always clears its flag and re-renders without the demo effect.
        /// </summary>
        protected override void OnKeyUp(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.ShiftKey)
            {
                ShiftPressedLast = false;
                DoRender();
            }

            if (e.KeyCode == Keys.ControlKey)
            {
                ControlPressedLast = false;
                DoRender();
            }

            base.OnKeyUp(e);
        }

        /// <summary>
        /// When composition changes, the popup re-renders so it switches between the blur path and
        /// the solid-fill path.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_DWMCOMPOSITIONCHANGED)
            {
                DoRender();
            }

            // be sure blur rear-condition is correct.
            if (m.Msg == WM_WINDOWPOSCHANGING || m.Msg == WM_WINDOWPOSCHANGED)
            {
                // be sure this goes to the back
                Win32.PostMessage(Handle, WM_ACTIVATE_AFTER_UPDATE_BLUR, IntPtr.Zero, IntPtr.Zero);
            }

            // Handled after the position change completes, because it arrives through the posted
            // message queue. It restores the blur windows' z-order relative to the popup.
            if (m.Msg == WM_ACTIVATE_AFTER_UPDATE_BLUR)
            {
                if (BlurWindow != null) BlurWindow.UpdateBlurZOrder();
                if (BlurWindow2 != null) BlurWindow2.UpdateBlurZOrder();
            }

            base.WndProc(ref m);
        }

        #endregion

        #region Interactivity

        /// <summary>
        /// Read only in UpdateCursor. When false, hovering no longer recomputes SizeMode or the
        /// cursor, so new drags begin only from whatever mode was last set.
        /// </summary>
        private bool _IsResizable = true;

        /// <summary>
        /// Gets or sets whether the user can resize the popup by dragging its frame
        /// </summary>
        public bool IsResizable
        {
            get { return _IsResizable; }
            set { _IsResizable = value; }
        }

        private bool _ShowInnerFrame = true;

        /// <summary>
        /// Gets or sets whether the default skin allows for display or interaction with an extended inner frame
        /// </summary>
        public bool ShowInnerFrame
        {
            get { return _ShowInnerFrame; }
            // Clears the cached FramePadding so the next read uses the other definition, then
            // re-renders with the other background image.
            set
            {
                if (_ShowInnerFrame == value) return;
                _FramePadding = null;
                _ShowInnerFrame = value;
                DoRender();
            }
        }

        /// <summary>
        /// OnMouseMove compares both limits against the full popup size, not the content area. The
        /// minimum is raised to at least 44 on each axis, and a maximum of 0 on an axis means no
        /// upper limit.
        /// </summary>
        public Size ContentMinimumSize = new Size(0, 0);

        public Size ContentMaximumSize = new Size(0, 0);

        #region InputHookAndDispatcher

        /// <summary>
        /// The edges being dragged, set by hover in UpdateCursor. While SizeModeActive is true,
        /// drags measure the distance from SizeModeStartPoint against SizeModeStartBounds.
        /// </summary>
        SizeModeStyle SizeMode = SizeModeStyle.None;
        bool SizeModeActive = false;
        Point SizeModeStartPoint = new Point();
        Rectangle SizeModeStartBounds = new Rectangle();

        /// <summary>
        /// Bit flags. All four set means the point is inside the content area, where a drag moves
        /// the popup. None means the point is outside the frame.
        /// </summary>
        public enum SizeModeStyle : int
        {
            None = 0,
            Top = 1,
            Bottom = 2,
            Left = 4,
            Right = 8
        }

        /// <summary>
        /// Runs only while no mouse button is held, which also ends any drag whose button release
        /// was missed. A point outside the frame gives None, and a point inside the content gives
        /// all four flags. A point on the frame band gives the edges it lies beyond, except the
        /// arrow side; for example, a point left of and above the content gives Left|Top and the
        /// NWSE cursor.
        /// </summary>
        private void UpdateCursor(MouseEventArgs e)
        {
            if (_IsResizable && e.Button == MouseButtons.None)
            {
                if (SizeModeActive)
                {
                    SizeModeActive = false;
                    Capture = false;
                }

                SizeModeStyle TmpSizeMode = SizeModeStyle.None;
                if (_FrameBounds.Contains(e.Location))
                {
                    if (_ContentBounds.Contains(e.Location))
                        TmpSizeMode = SizeModeStyle.Top | SizeModeStyle.Bottom | SizeModeStyle.Left | SizeModeStyle.Right;
                    else
                    {
                        if (e.Location.X <= _ContentBounds.Left && ArrowLocation != DockStyle.Left) TmpSizeMode |= SizeModeStyle.Left;
                        if (e.Location.X >= _ContentBounds.Right && ArrowLocation != DockStyle.Right) TmpSizeMode |= SizeModeStyle.Right;
                        if (e.Location.Y <= _ContentBounds.Top && ArrowLocation != DockStyle.Top) TmpSizeMode |= SizeModeStyle.Top;
                        if (e.Location.Y >= _ContentBounds.Bottom && ArrowLocation != DockStyle.Bottom) TmpSizeMode |= SizeModeStyle.Bottom;
                    }
                }

                // The cursor is reassigned only when the mode changes, not on every move.
                if (TmpSizeMode != SizeMode)
                {
                    SizeMode = TmpSizeMode;

                    if (SizeMode == (SizeModeStyle.Top | SizeModeStyle.Bottom | SizeModeStyle.Left | SizeModeStyle.Right))
                    {
                        if (this.DragMoves)
                            Cursor = Cursors.SizeAll;
                        else
                        Cursor = Cursors.Arrow;
                    }
                    else if (SizeMode == (SizeModeStyle.Top | SizeModeStyle.Left) || SizeMode == (SizeModeStyle.Bottom | SizeModeStyle.Right))
                        Cursor = Cursors.SizeNWSE;
                    else if (SizeMode == (SizeModeStyle.Top | SizeModeStyle.Right) || SizeMode == (SizeModeStyle.Bottom | SizeModeStyle.Left))
                        Cursor = Cursors.SizeNESW;
                    else if (SizeMode == SizeModeStyle.Top || SizeMode == SizeModeStyle.Bottom)
                        Cursor = Cursors.SizeNS;
                    else if (SizeMode == SizeModeStyle.Left || SizeMode == SizeModeStyle.Right)
                        Cursor = Cursors.SizeWE;
                    else Cursor = Cursors.Arrow;
                }
            }
        }

        /// <summary>
        /// Raised from OnMouseMove with the proposed content rectangle. When there is no handler,
        /// the popup sets LayeredBounds itself.
        /// </summary>
        public event PopupBoundsChangeRequest ResizeRequest;

        protected override void OnMouseMove(MouseEventArgs e)
        {
            UpdateCursor(e);

            if (SizeModeActive && e.Button == MouseButtons.Left)
            {
                // Both axes have a floor of 44 pixels, even when ContentMinimumSize is smaller.
                Size MininumSize = new Size(Math.Max(44, ContentMinimumSize.Width), Math.Max(44, ContentMinimumSize.Height));

                Size PreAdjustSize = SizeModeStartBounds.Size;
                Rectangle NewBounds = SizeModeStartBounds;
                // Measured in screen coordinates from the press point, so the popup moving under
                // the cursor does not change the offset.
                Point MouseMovement = new Point(Cursor.Position.X - SizeModeStartPoint.X, Cursor.Position.Y - SizeModeStartPoint.Y);

                // If we are changing the right or bottom edges of the frame, we are changing the Size.
                // If we are changing the left or top edges of the frame, we are simultaneously changing
                //  both the size and the position - to avoid the change in size being applied at the end
                //  of the frame instead of the beginning.

                if (SizeMode == (SizeModeStyle.Left | SizeModeStyle.Top | SizeModeStyle.Right | SizeModeStyle.Bottom))
                {
                    if (DragMoves) NewBounds.Offset(MouseMovement);
                }
                else
                {
                    // Top takes precedence over Bottom, and Left over Right. For example, starting
                    // at a height of 200 with a minimum of 44, dragging the top edge down 180
                    // pixels is limited to a shrink of 156, so Y moves down 156 and the height
                    // becomes 44.
                    if ((SizeMode & SizeModeStyle.Top) == SizeModeStyle.Top)
                    {
                        int VerticalGrowShrink = MouseMovement.Y * -1;

                        if (VerticalGrowShrink < -(PreAdjustSize.Height - MininumSize.Height))
                            VerticalGrowShrink = -(PreAdjustSize.Height - MininumSize.Height);

                        if (VerticalGrowShrink > ContentMaximumSize.Height - PreAdjustSize.Height && ContentMaximumSize.Height > 0)
                            VerticalGrowShrink = ContentMaximumSize.Height - PreAdjustSize.Height;

                        NewBounds.Y -= VerticalGrowShrink;
                        NewBounds.Height += VerticalGrowShrink;
                    }
                    else if ((SizeMode & SizeModeStyle.Bottom) == SizeModeStyle.Bottom)
                    {
                        // A bottom drag changes only the height and is then clamped to the minimum
                        // and, when set, the maximum.
                        NewBounds.Height += MouseMovement.Y;
                        if (NewBounds.Height < MininumSize.Height) NewBounds.Height = MininumSize.Height;

                        if (NewBounds.Height > ContentMaximumSize.Height && ContentMaximumSize.Height > 0) NewBounds.Height = ContentMaximumSize.Height;
                    }

                    if ((SizeMode & SizeModeStyle.Left) == SizeModeStyle.Left)
                    {
                        int HorizontalGrowShrink = MouseMovement.X * -1;

                        if (HorizontalGrowShrink < -(PreAdjustSize.Width - MininumSize.Width))
                            HorizontalGrowShrink = -(PreAdjustSize.Width - MininumSize.Width);

                        if (HorizontalGrowShrink > ContentMaximumSize.Width - PreAdjustSize.Width && ContentMaximumSize.Width > 0)
                            HorizontalGrowShrink = ContentMaximumSize.Width - PreAdjustSize.Width;

                        NewBounds.X -= HorizontalGrowShrink;
                        NewBounds.Width += HorizontalGrowShrink;
                    }
                    else if ((SizeMode & SizeModeStyle.Right) == SizeModeStyle.Right)
                    {
                        NewBounds.Width += MouseMovement.X;
                        if (NewBounds.Width < MininumSize.Width) NewBounds.Width = MininumSize.Width;

                        if (NewBounds.Width > ContentMaximumSize.Width && ContentMaximumSize.Width > 0) NewBounds.Width = ContentMaximumSize.Width;
                    }
                }

                // The short sleeps before and after applying the bounds slow down how often resize
                // updates are sent while the mouse moves.
                System.Threading.Thread.Sleep(10);
                // The handler receives content bounds and is expected to position the popup
                // itself. This path never sets LayeredBounds directly.
                if (ResizeRequest != null)
                {
                    // we cant change the bounds ourselves, so instead we let the flyout controller
                    // handle everything including positioning.
                    ResizeRequest(this, FrameBoundsToContentBounds(NewBounds));
                }
                else
                    LayeredBounds = NewBounds;
                System.Threading.Thread.Sleep(1);
            }



            base.OnMouseMove(e);
        }

        /// <summary>
        /// A left press while a mode is set records the start bounds and cursor position and
        /// captures the mouse, so moves outside the popup still reach OnMouseMove.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            UpdateCursor(e);

            if (SizeMode != SizeModeStyle.None && e.Button == MouseButtons.Left)
            {
                SizeModeStartBounds = LayeredBounds;
                SizeModeStartPoint = Cursor.Position;

                SizeModeActive = true;
                Capture = true;
            }

            base.OnMouseDown(e);
        }

        /// <summary>
        /// Ends a drag and releases the capture taken in OnMouseDown.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (SizeModeActive)
            {
                SizeModeActive = false;
                Capture = false;
            }

            base.OnMouseUp(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
        }


        #endregion

        #endregion

        #region Implementation details

        /// <summary>
        /// Drops the buffer and all event subscribers when the form closes. The freezers are closed
        /// by the FormClosed handlers added in DoRender.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Buffer_Careful = null;
            UnhookEvents();
            base.OnFormClosed(e);
        }


        /// <summary>
        /// Drops the buffer and the event subscribers before the base dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            Buffer_Careful = null;
            UnhookEvents();
            
            base.Dispose(disposing);
        }

        /// <summary>
        /// Removes every handler of LayeredWindowMovedSized and ResizeRequest. The Render delegate
        /// is left as it is.
        /// </summary>
        public void UnhookEvents()
        {
            LayeredWindowMovedSized = null;
            ResizeRequest = null;
        }


        #endregion
    }
}
