using System;
using System.Windows;
using System.Windows.Data;

namespace GUILib.Controls.TreeListView
{
	/// <summary>
	/// This class is a converter to indent a <see cref="TreeListView"/> item based on the level.
	/// </summary>
	public class LevelToIndentConverter : IValueConverter
	{
		/// <summary>
		/// Declares the number of pixels a sub item will be indented under its parent.
		/// </summary>
        private const double INDENT_SIZE = 19.0;

		/// <summary>
		/// This method converts an item depth into a Thickness instance giving a left margin.
		/// </summary>
		/// <param name="o">An integer object describing the depth in the hierarchy of the element.</param>
		/// <param name="type">Not used.</param>
		/// <param name="parameter">Not used.</param>
		/// <param name="culture">Not used.</param>
		/// <returns>An instance of <see cref="System.Windows.Thickness"/> with
		/// <paramref name="o"/> * <see cref="INDENT_SIZE"/> length
		/// <see cref="System.Windows.Thickness.Left"/> margin.</returns>
		public object Convert(object o, Type type, object parameter, System.Globalization.CultureInfo culture)
		{
			if (o == null)
			{
				throw new ArgumentNullException("o");
			}

			// The value must be a boxed int; for example, level 2 gives a left margin of 38
			// pixels. Any other type throws an InvalidCastException.
			return new Thickness((int)o * INDENT_SIZE, 0, 0, 0);
		}

		/// <summary>
		/// Since this <see cref="LevelToIndentConverter"/> is always one-way, trying to call this method will simply
		/// result in a raised <see cref="NotSupportedException"/>.
		/// </summary>
		public object ConvertBack(object o, Type type, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
