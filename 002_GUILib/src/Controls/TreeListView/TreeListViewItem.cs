using System;
using System.Windows;
using System.Windows.Controls;

namespace GUILib.Controls.TreeListView
{
	public class TreeListViewItem : TreeViewItem
	{
		#region Visual Members

		/// <summary>
		/// This method is overriden to specify that ItemContainerStyle should be applied to base items'
		/// contents in a Hierarchical setup.
		/// </summary>
		/// <returns>A <see cref="TreeListViewItem"/>.</returns>
		protected override DependencyObject GetContainerForItemOverride()
		{
			return new TreeListViewItem();
		}

		/// <summary>
		/// Returns a bool to tell if an object will be its own container.
		/// </summary>
		/// <param name="item">Object to test for container status.</param>
		/// <returns>Whether item will be its own container.</returns>
		protected override bool IsItemItsOwnContainerOverride(object item)
		{
			return (item is TreeListViewItem);
		}

		#endregion

		#region Hierarchy Helper Properties

		/// <summary>
		/// Calculates to which level a <see cref="TreeListViewItem"/> belongs in a hiearchical
		/// structure by seeking its <see cref="TreeListViewItem"/> hierarchical parent.
		/// </summary>
		/// <remarks>
		/// Root items will have Level zero.
		/// </remarks>
		public int Level
		{
			get
			{
				// Computed once and then cached. If the item is later moved to another parent, the
				// cached level is not recalculated.
				if (__Level == -1)
				{
					TreeListViewItem parent = ItemsControlFromItemContainer(this) as TreeListViewItem;

					// Recurses up through the parent containers; an item whose container is not a
					// TreeListViewItem is a root with level 0.
					__Level = (parent != null) ? parent.Level + 1 : 0;
				}

				return this.__Level;
			}
		}

		/// <summary>
		/// Caches prior calculated depth value, storing a -1 flag until first
		/// determination is made.
		/// </summary>
		private int __Level = -1;

		#endregion
	}
}
