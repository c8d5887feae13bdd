/*
 * Enumerates six drawing states: plain, hovered or pressed, each with or without selection.
 */
using System.Drawing.Drawing2D;
using RenvaVex.Common;
using TaskbarDock;
using System.Windows;

namespace RenvaVex.Common.Skinning
{
	public enum SkinState
	{
		Default = 0,
		Mouseover = 1,
		Pressed = 2,
		Selected = 3,
		SelectedMouseover = 4,
		SelectedPressed = 5
	}
}
