/*
 * Hooks each taskbar item's mouseover, dragging and removal events for tooltip labels. Start
 * initializes the tooltip control at once but defers the event hookup by 200 ms through a one-shot
 * Forms timer. StartReal then subscribes to ItemAdded and replays every existing item through the
 * same handler, and Stop removes those subscriptions.
 */
using System;
using System.Collections.Generic;
using static TaskbarDock.ShellIntegrationInterface;
using System.Windows.Forms;

namespace TaskbarDockUI.Services.Tooltips
{
    public class Service
    {
        public static void Start()
        {
	    TaskbarDockUI.Controls.Tooltips.Startup();
	    System.Windows.Forms.Timer DelayedStart = new System.Windows.Forms.Timer();
	    DelayedStart.Interval = 200;
	    DelayedStart.Tick += delegate(object sender, System.EventArgs e) {
		// The timer stops itself in its first Tick, so StartReal runs once.
		DelayedStart.Stop();
		StartReal();
	    };
	    DelayedStart.Start();
        }

        public static void Stop()
        {
            // Removing with a fresh delegate works because delegates to the same static method
            // compare equal.
            TaskbarList.ItemAdded -= new ItemChangedHandler(TaskbarList_ItemAdded);
            foreach (TaskbarItem Item in TaskbarList.Items)
            {
                Item.IsMouseoverChanged -= new ItemChangedHandler(Item_UpdateLabel);
                Item.IsDraggingChanged -= new ItemChangedHandler(Item_UpdateLabel);
                Item.Removed -= new ItemChangedHandler(Item_Removed);
            }
        }

        public static void StartReal()
        {
            TaskbarList.ItemAdded += new ItemChangedHandler(TaskbarList_ItemAdded);

            List<TaskbarItem> TaskbarItems = TaskbarList.Items;
            foreach (TaskbarItem Item in TaskbarItems)
                TaskbarList_ItemAdded(Item);
        }

        static void TaskbarList_ItemAdded(TaskbarItem Item)
        {
            Item.IsMouseoverChanged += new ItemChangedHandler(Item_UpdateLabel);
            Item.IsDraggingChanged += new ItemChangedHandler(Item_UpdateLabel);
            Item.Removed += new ItemChangedHandler(Item_Removed);
        }

        static void Item_UpdateLabel(TaskbarItem Item)
        {
            // A label is wanted only in labels mode 2, while the pointer is over the item and the
            // item is not being dragged.
            bool ShowLabel = TaskbarDock.Settings.LabelsMode == 2 && Item.IsMouseover && !Item.IsDragging;
            if (ShowLabel)
            {
            }
        }

        static void Item_Removed(TaskbarItem Item)
        {
        }
    }
}
