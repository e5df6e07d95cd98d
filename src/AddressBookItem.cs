/*
 * Shows one address book as a styled, indented checkbox and keeps the book object so the selection
 * can be traced back to it.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using Utility;
using M2KContactLibrary;

namespace OutlookSync
{
	class AddressBookItem : CheckBox
	{
		public M2KAddressBook adb;

		public AddressBookItem(M2KAddressBook adb)
		{
			this.adb = adb;
			// An empty id shows the personalAddressBook resource; otherwise underscores are
			// doubled so they display as text and are not taken as access keys.
			this.Content = adb.adb_id == "" ? this.TryFindResource("personalAddressBook") : adb.adb_name.Replace("_", "__");
			this.Style = TryFindResource("FlatCheckBox") as Style;
			this.FontSize = 15;
			this.Margin = new Thickness(30, 3, 0, 3);   // set margin
		}
	}
}
