using System;
using System.Collections;
using System.Windows.Forms;
using Communication;

namespace CommunicationSettings
{
	// Implements the manual sorting of items by columns.
	class ListViewItemComparer3 : IComparer
	{
		private int				col;
		private SortOrder		order;

		// class constructor
		public ListViewItemComparer3( )
		{
			col		= 0;
			order	= SortOrder.Ascending;
		}

		// class constructor
		public ListViewItemComparer3( int column, SortOrder order )
		{
			col			= column;
			this.order	= order;
		}

		// Compare the items in the corresponding columns
		public int Compare( object x, object y )
		{
			// Column 0 returns 0 for every pair, so it gives no ordering. Column 1 is compared as
			// integers, and int.Parse throws FormatException on non-numeric text. Other columns
			// are compared as strings.
			int returnVal = -1;

			if ( col == 0 )
			{
				// Do nothing for column 0 (name)
				returnVal = 0;
			}
			else if ( col == 1 )
			{
				returnVal = int.Parse( ( (ListViewItem) x ).SubItems[col].Text ) - int.Parse( ( (ListViewItem) y ).SubItems[col].Text );
			}
			else
			{
				returnVal = String.Compare( ( (ListViewItem) x ).SubItems[col].Text, ( (ListViewItem) y ).SubItems[col].Text );
			}
			//Determine whether the sort order is descending.
			if ( order == SortOrder.Descending )
			{
				// Invert the value returned by String.Compare.
				returnVal *= -1;
			}

			return( returnVal );
		}
	}
}
