using System;
using System.Collections.Generic;
using Lst.Model;
using System.Globalization;

namespace Lst.Access {
	/// <summary>
	/// Access for a data set based on a column description.
	/// </summary>
	public class TcDataSetAccessor {
		/// <summary>
		/// Constructor to make an accessor of a given data set and a given column description.
		/// </summary>
		/// <param name="dataSet">data set to access.</param>
		/// <param name="columDescriptions">column description.</param>
		public TcDataSetAccessor(TcDataSet dataSet, TcColumnDescriptionsAccessor columDescriptions) {
			DataSet = dataSet;
			ColumnDescriptionsAccessor = columDescriptions;
		}

		/// <summary>
		/// The data set.
		/// </summary>
		public TcDataSet DataSet { get; }
		/// <summary>
		/// The column description.
		/// </summary>
		public TcColumnDescriptionsAccessor ColumnDescriptionsAccessor { get; }

		/// <summary>
		/// Returns the column descriptions of the data set accessor.
		/// </summary>
		public IList<TcColumnDescription> ColumnDescriptions {
			get { return ColumnDescriptionsAccessor.ColumnDescriptions; }
		}

		/// <summary>
		/// Returns the value of a column accessed by the ID.
		/// </summary>
		/// <param name="id">ID of the column.</param>
		/// <returns>the value of the column.</returns>
		public string this[int id] => GetValueById(id);

		/// <summary>
		/// Returns the value of a column accessed by the ID.
		/// </summary>
		/// <param name="id">ID of the column.</param>
		/// <returns>the value of the column.</returns>
		public string GetValueById(int id) {
			// A value read from a file may be null when its field was empty.
			return DataSet.Values[ColumnDescriptionsAccessor.GetIndexById(id)];
		}

		/// <summary>
		/// Tries to return the value of a column accessed by the ID.
		/// </summary>
		/// <param name="id">ID of the column.</param>
		/// <param name="defaultValue">Value to return if the value cannot be found.</param>
		/// <returns>the value of found in the column.</returns>
		public string TryGetValueById(int id, string defaultValue = null) {
			int columnIndex;
			if (!ColumnDescriptionsAccessor.TryGetIndexById(id, out columnIndex)) {
				return defaultValue;
			}
			return DataSet.Values[columnIndex];
		}

		/// <summary>
		/// Tries to return the integer-value of a column accessed by the ID.
		/// </summary>
		/// <param name="id">ID of the column.</param>
		/// <param name="value">Column value if found or defaultValue.</param>
		/// <param name="defaultValue">Value to return if the value cannot be found.</param>
		/// <returns>true if a value of the specified column could be found, otherwise false.</returns>
		public bool TryGetIntById(int id, out int value, int defaultValue = 0) {
			// An empty or missing field gives defaultValue and false; a failed parse gives 0
			// rather than defaultValue, as TryParse sets it.
			var text = TryGetValueById(id);
			if (string.IsNullOrEmpty(text)) {
				value = defaultValue;
				return false;
			}
			return Int32.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
		}

		/// <summary>
		/// Tries to return the double-value of a column accessed by the ID.
		/// </summary>
		/// <param name="id">ID of the column.</param>
		/// <param name="value">Column value if found or defaultValue.</param>
		/// <param name="defaultValue">Value to return if the value cannot be found.</param>
		/// <returns>true if a value of the specified column could be found, otherwise false.</returns>
		public bool TryGetDoubleById(int id, out double value, double defaultValue = 0.0) {
			// Same rules as TryGetIntById; culture-invariant parsing, so a comma as decimal mark
			// fails.
			var text = TryGetValueById(id);
			if (string.IsNullOrEmpty(text)) {
				value = defaultValue;
				return false;
			}
			return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
		}

		/// <summary>
		/// Tries to return a millimeter-value of a column accessed by the ID.
		/// </summary>
		/// <param name="id">ID of the column.</param>
		/// <param name="value">Column value if found or defaultValue.</param>
		/// <param name="defaultValue">Value to return if the value cannot be found.</param>
		/// <returns>true if a value of the specified column could be found and converted, otherwise false.</returns>
		public bool TryGetMillimeterById(int id, out double value, double defaultValue = 0.0) {
			return TryGetConvertedDoubleById(id, out value, TcUnits.TryConvertToMillimeter, defaultValue);
		}

		/// <summary>
		/// Tries to return a square-millimeter-value of a column accessed by the ID.
		/// </summary>
		/// <param name="id">ID of the column.</param>
		/// <param name="value">Column value if found and converted, or defaultValue.</param>
		/// <param name="defaultValue">Value to return if the value cannot be found.</param>
		/// <returns>true if a value of the specified column could be found and converted, otherwise false.</returns>
		public bool TryGetSquareMillimeterById(int id, out double value, double defaultValue = 0.0) {
			return TryGetConvertedDoubleById(id, out value, TcUnits.TryConvertToSquareMillimeter, defaultValue);
		}

		/// <summary>
		/// Tries to return a second-value of a column accessed by the ID.
		/// </summary>
		/// <param name="id">ID of the column.</param>
		/// <param name="value">Column value if found or defaultValue.</param>
		/// <param name="defaultValue">Value to return if the value cannot be found.</param>
		/// <returns>true if a value of the specified column could be found, otherwise false.</returns>
		public bool TryGetSecondById(int id, out double value, double defaultValue = 0.0) {
			return TryGetConvertedDoubleById(id, out value, TcUnits.TryConvertToSecond, defaultValue);
		}

		/// <summary>
		/// Tries to return a metersPerSecond-value of a column accessed by the ID.
		/// </summary>
		/// <param name="id">ID of the column.</param>
		/// <param name="value">Column value if found or defaultValue.</param>
		/// <param name="defaultValue">Value to return if the value cannot be found.</param>
		/// <returns>true if a value of the specified column could be found, otherwise false.</returns>
		public bool TryGetMeterPerSecondById(int id, out double value, double defaultValue = 0.0) {
			return TryGetConvertedDoubleById(id, out value, TcUnits.TryConvertToMeterPerSecond, defaultValue);
		}

		/// <summary>
		/// Tries to return a MeterPerSquareSecond-value of a column accessed by the ID.
		/// </summary>
		/// <param name="id">ID of the column.</param>
		/// <param name="value">Column value if found or defaultValue.</param>
		/// <param name="defaultValue">Value to return if the value cannot be found.</param>
		/// <returns>true if a value of the specified column could be found, otherwise false.</returns>
		public bool TryGetMeterPerSquareSecondById(int id, out double value, double defaultValue = 0.0) {
			return TryGetConvertedDoubleById(id, out value, TcUnits.TryConvertToMeterPerSquareSecond, defaultValue);
		}

		/// <summary>
		/// Tries to return a kilogram-value of a column accessed by the ID.
		/// </summary>
		/// <param name="id">ID of the column.</param>
		/// <param name="value">Column value if found or defaultValue.</param>
		/// <param name="defaultValue">Value to return if the value cannot be found.</param>
		/// <returns>true if a value of the specified column could be found, otherwise false.</returns>
		public bool TryGetKilogramById(int id, out double value, double defaultValue = 0.0) {
			return TryGetConvertedDoubleById(id, out value, TcUnits.TryConvertToKilogram, defaultValue);
		}

		/// <summary>
		/// Tries to return a kilogramPerCubicMeter-value of a column accessed by the ID.
		/// </summary>
		/// <param name="id">ID of the column.</param>
		/// <param name="value">Column value if found or defaultValue.</param>
		/// <param name="defaultValue">Value to return if the value cannot be found.</param>
		/// <returns>true if a value of the specified column could be found, otherwise false.</returns>
		public bool TryGetKilogramPerCubicMeterById(int id, out double value, double defaultValue = 0.0) {
			return TryGetConvertedDoubleById(id, out value, TcUnits.TryConvertToKilogramPerCubicMeter, defaultValue);
		}

		/// <summary>
		/// Tries to return a bar-value of a column accessed by the ID.
		/// </summary>
		/// <param name="id">ID of the column.</param>
		/// <param name="value">Column value if found or defaultValue.</param>
		/// <param name="defaultValue">Value to return if the value cannot be found.</param>
		/// <returns>true if a value of the specified column could be found, otherwise false.</returns>
		public bool TryGetBarById(int id, out double value, double defaultValue = 0.0) {
			return TryGetConvertedDoubleById(id, out value, TcUnits.TryConvertToBar, defaultValue);
		}

		/// <summary>
		/// The unit of the column is passed to the converter with the parsed number; a false from
		/// the converter makes the whole call false.
		/// </summary>
		private bool TryGetConvertedDoubleById(int id, out double value, TyConverter converter, double defaultValue) {
			string unit;
			if (!TryGetDoubleAndUnitById(id, out value, out unit, defaultValue)) {
				return false;
			}
			return converter(value, unit, out value);
		}

		/// <summary>
		/// Looks up the index itself instead of using TryGetValueById, since the same index is
		/// needed to get the column's unit.
		/// </summary>
		private bool TryGetDoubleAndUnitById(int id, out double value, out string unit, double defaultValue) {
			int columnIndex;
			var text = ColumnDescriptionsAccessor.TryGetIndexById(id, out columnIndex) ? DataSet.Values[columnIndex] : null;
			if (string.IsNullOrEmpty(text)) {
				value = defaultValue;
				unit = null;
				return false;
			}
			unit = ColumnDescriptionsAccessor.ColumnDescriptions[columnIndex].Unit;
			// On a parse failure value is reset to defaultValue, because TryParse would leave 0.
			if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) {
				value = defaultValue;
				return false;
			}
			return true;
		}

		private delegate bool TyConverter(double value, string unit, out double convertedValue);
	}
}
