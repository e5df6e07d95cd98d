/*
 * Shows one calendar as a styled, indented checkbox and keeps its id and type so a checked item
 * can be mapped back to its calendar.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using Utility;

namespace OutlookSync
{
	class CalendarListItem : CheckBox
	{
		public string CalendarID;
		public M2KCalendarType CalendarType;

		public CalendarListItem(M2KCalendar calendar)
		{
			this.Content = calendar.sDisplayName.Replace("_", "__");	// Avoid to regognize "_" to access the key
			this.CalendarID = calendar.sID;
			this.CalendarType = calendar.Type;
			this.Style = TryFindResource("FlatCheckBox") as Style;
			this.FontSize = 15;
			this.Margin = new Thickness(30, 3, 0, 3);   // set margin
		}
	}
}
