/*
 * Draws a named skin as a WPF control, choosing one of the skin's state images from the selected,
 * hover and pressed flags. Mouse handlers update those flags, both on the control and, for enter,
 * leave, left and right buttons, on whichever Control is its visual parent. Every flag change goes
 * through UpdateState, which recomputes the SkinState and queues a redraw when it differs. Click,
 * RightClick and MiddleClick are raised on release only if the press started over this control and
 * no drag happened. With drag detection on, moving more than 8 units with the left button held
 * raises DragBegin. Each OnRender paints the state image into a GDI+ bitmap and converts it to a
 * WPF image.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using Microsoft.Win32.SafeHandles;

using RenvaVex.Common.Skinning;
using TaskbarDock;


namespace TaskbarDockUI.Controls
{
	public class SkinImage : System.Windows.Controls.UserControl
	{
		/// <summary>
		/// Loaded once in the constructor and indexed by the current state in OnRender.
		/// </summary>
		private SkinBitmapSet Skin;
		

		#region "DragDetection"

		/// <summary>
		/// DragBegin is raised only when this is true, a handler is attached and the left button is
		/// held.
		/// </summary>
		public bool EnableDragDetection = false;
		/// <summary>
		/// Press position relative to this control, set on left button down and used as the drag
		/// origin.
		/// </summary>
		public System.Windows.Point DragStartOffset = new System.Windows.Point();

		#region "Events"
		event EventHandler _DragBegin;

		public event EventHandler DragBegin
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				_DragBegin = (EventHandler)Delegate.Combine(_DragBegin, value);
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				_DragBegin = (EventHandler)Delegate.Remove(_DragBegin, value);
			}
		}

		#endregion

		#endregion

		bool _MouseOver = false;
		public bool MouseOver
		{
			get
			{
				return _MouseOver;
			}
			// Only a real change recomputes the state.
			set
			{
				if (_MouseOver == value)
					return;

				_MouseOver = value;
				UpdateState();
			}
		}


		bool _MousePressed = false;
		public bool MousePressed
		{
			get
			{
				return _MousePressed;
			}
			private set
			{
				if (_MousePressed == value)
					return;

				_MousePressed = value;
				UpdateState();
			}
		}


		/// <summary>
		/// True only while DragBegin handlers run; the click checks read it.
		/// </summary>
		private bool _MouseDragging = false;

		#region "Events"
		public event EventHandler Click;
		public event EventHandler MiddleClick;
		public event EventHandler RightClick;

		#endregion

		/// <summary>
		/// MouseDown and MouseUp fire for every button, so the middle-button handlers filter for
		/// the middle one.
		/// </summary>
		public SkinImage(string SkinName)
		{
			Skin = SkinFactory.LoadSkinBitmapSet(SkinName);

			this.SnapsToDevicePixels = true;

			#region "Event Hookup"

			this.MouseEnter += new System.Windows.Input.MouseEventHandler(SkinImage_MouseEnter);
			this.MouseLeave += new System.Windows.Input.MouseEventHandler(SkinImage_MouseLeave);
			this.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(SkinImage_MouseLeftButtonDown);
			this.MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(SkinImage_MouseLeftButtonUp);
			this.MouseRightButtonDown += new System.Windows.Input.MouseButtonEventHandler(SkinImage_MouseRightButtonDown);
			this.MouseRightButtonUp += new System.Windows.Input.MouseButtonEventHandler(SkinImage_MouseRightButtonUp);
			this.MouseDown += new System.Windows.Input.MouseButtonEventHandler(SkinImage_MouseMiddleButtonDown);
			this.MouseUp += new System.Windows.Input.MouseButtonEventHandler(SkinImage_MouseMiddleButtonUp);
			this.MouseMove += new System.Windows.Input.MouseEventHandler(SkinImage_MouseMove);

			#endregion

			// The first redraw is queued here, and another after each size change, since the state
			// image fills the whole control.
			UpdateVisual();
			this.SizeChanged += (sender, e) => { UpdateVisual(); };
		}


		/// <summary>
		/// Moving the hover and left/right button handlers to the new parent lets the skin react to
		/// the mouse over the parent's area, while the middle-button and move handlers stay on this
		/// control. They are removed from the old parent first, so a re-parented control stops
		/// reacting to it.
		/// </summary>
		protected override void OnVisualParentChanged(DependencyObject oldParent)
		{
			if (oldParent != null && oldParent is Control)
			{
				(oldParent as Control).MouseEnter -= SkinImage_MouseEnter;
				(oldParent as Control).MouseLeave -= SkinImage_MouseLeave;
				(oldParent as Control).MouseLeftButtonDown -= SkinImage_MouseLeftButtonDown;
				(oldParent as Control).MouseLeftButtonUp -= SkinImage_MouseLeftButtonUp;
				(oldParent as Control).MouseRightButtonDown -= SkinImage_MouseRightButtonDown;
				(oldParent as Control).MouseRightButtonUp -= SkinImage_MouseRightButtonUp;
			}

			if (VisualParent != null && VisualParent is Control)
			{
				(VisualParent as Control).MouseEnter += SkinImage_MouseEnter;
				(VisualParent as Control).MouseLeave += SkinImage_MouseLeave;
				(VisualParent as Control).MouseLeftButtonDown += SkinImage_MouseLeftButtonDown;
				(VisualParent as Control).MouseLeftButtonUp += SkinImage_MouseLeftButtonUp;
				(VisualParent as Control).MouseRightButtonDown += SkinImage_MouseRightButtonDown;
				(VisualParent as Control).MouseRightButtonUp += SkinImage_MouseRightButtonUp;
			}

			base.OnVisualParentChanged(oldParent);
		}


		void SkinImage_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			// The press counts only over this control itself, so pressing elsewhere on the parent
			// shows no pressed image and leads to no click, though the mouse is still captured.
			if (IsMouseDirectlyOver)
				MousePressed = true;

			DragStartOffset = e.GetPosition(this);

			// Capture delivers the release here even when it happens outside, so the up handler
			// still clears the pressed state.
			CaptureMouse();
		}

		void SkinImage_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			// Computed before the flags are reset: a click needs the press to have started here,
			// no drag, and the release to land over this control.
			bool Clicked = MousePressed && !_MouseDragging &&
				IsMouseDirectlyOver && VisualTreeHelper.HitTest(this, e.GetPosition(sender as IInputElement)) != null;

			_MouseDragging = false;
			MousePressed = false;
			this.ReleaseMouseCapture();

			if (Clicked && Click != null)
				Click(this, new EventArgs());
		}

		void SkinImage_MouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			if (IsMouseDirectlyOver)
				MousePressed = true;

			CaptureMouse();
		}

		void SkinImage_MouseRightButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			bool Clicked = MousePressed && IsMouseDirectlyOver && !_MouseDragging &&
					VisualTreeHelper.HitTest(this, e.GetPosition(sender as IInputElement)) != null;

			_MouseDragging = false;
			MousePressed = false;
			this.ReleaseMouseCapture();

			if (Clicked && RightClick != null)
				RightClick(this, new EventArgs());
		}


		/// <summary>
		/// Set by a middle press and cleared by the next handled release, so MouseUp events not
		/// preceded by a middle press are ignored.
		/// </summary>
		bool TrackingMiddleButton = false;

		void SkinImage_MouseMiddleButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			if (e.MiddleButton != System.Windows.Input.MouseButtonState.Pressed)
				return;

			if (IsMouseDirectlyOver)
				MousePressed = true;

			CaptureMouse();
			TrackingMiddleButton = true;
		}

		void SkinImage_MouseMiddleButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			if (!TrackingMiddleButton)
				return;

			bool Clicked = MousePressed && IsMouseDirectlyOver && !_MouseDragging &&
					VisualTreeHelper.HitTest(this, e.GetPosition(sender as IInputElement)) != null;

			_MouseDragging = false;
			MousePressed = false;
			this.ReleaseMouseCapture();
			TrackingMiddleButton = false;

			if (Clicked && MiddleClick != null)
				MiddleClick(this, new EventArgs());
		}

		void SkinImage_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
		{
			MouseOver = false;
		}


		void SkinImage_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
		{
			MouseOver = true;
		}



		void SkinImage_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
		{
			// Runs only during a left-button press on this control, with drag detection on and a
			// DragBegin handler attached.
			if (MousePressed && _DragBegin != null && EnableDragDetection &&
				e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
			{

				System.Windows.Point CurrentPoint = e.GetPosition(this);

				//calculate how far we've traveled
				System.Windows.Point pDeltaD = new System.Windows.Point();
				pDeltaD.X = Math.Abs(DragStartOffset.X - CurrentPoint.X);
				pDeltaD.Y = Math.Abs(DragStartOffset.Y - CurrentPoint.Y);
				// Uses the larger of the horizontal and vertical distances, rounded. Example:
				// moving from (10,10) to (15,19) gives max(5,9) = 9, which is past 8 and starts a
				// drag; moving to (16.4,10) gives 6 and does not.
				int Dist = (int)Math.Round(Math.Max(pDeltaD.X, pDeltaD.Y));

				//has the user traveled far enough?
				if (Dist > 8)
				{
					//dragging has begun
					_MouseDragging = true;
					UpdateState();

					//fire event
					_DragBegin(this, new EventArgs());

					//restore state
					_MouseDragging = false;
					// After the handlers return, hover is recomputed by hit test and the press
					// cleared. The fields are written directly so the single UpdateState below
					// redraws once, and the later button-up raises no click because MousePressed
					// is false.
					_MouseOver = (VisualTreeHelper.HitTest(this, e.GetPosition(sender as IInputElement)) != null);
					_MousePressed = false;

					UpdateState();
				}
			}
		}



		/// <summary>
		/// Last state computed from the flags; OnRender draws Skin[_State].
		/// </summary>
		private SkinState _State = SkinState.Default;
		private bool _Selected = false;

		public bool Selected
		{
			get
			{
				return _Selected;
			}
			set
			{
				if (_Selected == value)
					return;

				_Selected = value;
				UpdateState();
			}
		}

		/// <summary>
		/// Redraws only when the combined flags map to a different state.
		/// </summary>
		private void  UpdateState()
		{
			SkinState NewState = SkinBitmapSet.GetStateFromFlags(_Selected, _MouseOver, _MousePressed);
		
			if (_State == NewState)
				return;

			_State = NewState;
			UpdateVisual();
		}

		private void UpdateVisual()
		{
			// Queues InvalidateVisual on the control's dispatcher at normal priority instead of
			// invalidating at once.
			Dispatcher.BeginInvoke(new Action(this.InvalidateVisual), DispatcherPriority.Normal);
		}


		Thickness _SkinPadding = new Thickness();
		public Thickness SkinPadding
		{
			get {
				return _SkinPadding;
			}
			set
			{
				if (_SkinPadding == value)
					return;

				_SkinPadding =value;
				// Padding changes invalidate immediately, not through the dispatcher.
				this.InvalidateVisual();
			}
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			double offsetX = 0;
			double offsetY = 0;
			// The bitmap below is built as (width, height), less the padding on each side.
			double RenderHeight = this.ActualHeight;
			double RenderWidth = this.ActualWidth;

			// Nothing is drawn before layout gives the control a size.
			if (RenderHeight <= 0 || RenderWidth <= 0)
				return;

			offsetX = SkinPadding.Left;
			offsetY = SkinPadding.Top;

			// Example: a 48.4 by 40 control with padding 2 on every side leaves 44.4 by 36, which
			// rounds to 44 by 36 and is drawn at (2,2).
			RenderHeight -= (SkinPadding.Top + SkinPadding.Bottom);
			RenderWidth -= (SkinPadding.Left + SkinPadding.Right);

			RenderHeight = Math.Round(RenderHeight);
			RenderWidth = Math.Round(RenderWidth);

			// Padding that covers the whole control leaves nothing to draw.
			if (RenderHeight <= 0 || RenderWidth <= 0)
				return;

			// A new ARGB back buffer is made and disposed on every render.
			using (System.Drawing.Bitmap BackBuffer = new System.Drawing.Bitmap((int)RenderWidth, (int)RenderHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
			{
				using (Graphics SkinGraphics = Graphics.FromImage(BackBuffer))
				{
					// Starts from fully transparent pixels so the skin's transparent parts stay
					// see-through.
					SkinGraphics.Clear(System.Drawing.Color.Transparent);
					Skin[_State].Draw(SkinGraphics, new System.Drawing.Rectangle(0, 0, (int)RenderWidth, (int)RenderHeight));
				}

				var bitMapSource = ConvertToImageSource(BackBuffer);
				// The WPF image is drawn at the padding offset, with the same size as the bitmap.
				drawingContext.DrawImage(bitMapSource, new Rect(offsetX, offsetY, (int)RenderWidth, (int)RenderHeight));
			}


			base.OnRender(drawingContext);
		}



		/// <summary>
		/// Copies a WPF bitmap's pixels into a new GDI+ bitmap with premultiplied alpha.
		/// </summary>
		public static unsafe Bitmap ConvertImageSourceToBitmap(BitmapSource bitmapSource)
		{
			// The pixels are read as premultiplied 32-bit, so any other source format is converted
			// to it first.
			if (bitmapSource.Format != PixelFormats.Pbgra32)
				bitmapSource = new FormatConvertedBitmap(bitmapSource, PixelFormats.Pbgra32, null, 0);
			var width = bitmapSource.PixelWidth;
			var height = bitmapSource.PixelHeight;
			// The stride assumes tightly packed rows.
			int stride = width * ((bitmapSource.Format.BitsPerPixel + 7) / 8);
			byte[] data = new byte[stride * height];

			bitmapSource.CopyPixels(data, stride, 0);

			fixed (byte* ptr = data)
			{
				var scan = new IntPtr(ptr);
				// This wraps the pinned array only inside this fixed block, so a copy that owns its
				// memory is returned.
				using (var bitmap = new Bitmap(width, height, stride, System.Drawing.Imaging.PixelFormat.Format32bppPArgb, scan))
					return new Bitmap(bitmap);
			}
		}


		/// <summary>
		/// Wraps a GDI+ bitmap's pixels as a frozen 96 DPI WPF BitmapSource; a null or empty bitmap
		/// gives null.
		/// </summary>
		public static BitmapSource ConvertToImageSource(Bitmap Img)
		{
			if (Img == null || Img.Width <= 0 || Img.Height <= 0)
				return null;

			// Locking as Format32bppArgb yields blue, green, red, alpha bytes per pixel, the same
			// layout as WPF's Bgra32, so no per-pixel conversion is needed.
			BitmapData BitmapData = Img.LockBits(
				new System.Drawing.Rectangle(0, 0, Img.Width, Img.Height),
				ImageLockMode.ReadOnly,
				System.Drawing.Imaging.PixelFormat.Format32bppArgb);

			BitmapSource Source = BitmapSource.Create(
												Img.Width,
												Img.Height,
												96, 96,
												System.Windows.Media.PixelFormats.Bgra32, null,
												BitmapData.Scan0,
												BitmapData.Stride * Img.Height,
												BitmapData.Stride);

			// Freezing makes the source immutable and usable from other threads; a failed freeze
			// is ignored and the unfrozen source is returned.
			try { Source.Freeze(); }
			catch { }
			
			// Unlocked only after Create has read from Scan0.
			Img.UnlockBits(BitmapData);
			return Source;
		}

	}
}
