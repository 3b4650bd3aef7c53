namespace Lst.Model {
	/// <summary>
	/// File specific header. Contains much like the Measuring system or some other stuff.
	/// </summary>
	public class TcFileHeader {
		/// <summary>
		/// Used <see cref="TeMeasuringSystem"/>.
		/// </summary>
		public TeMeasuringSystem MeasuringSystem;

		/// <summary>
		/// Constructor to ini a Header.
		/// </summary>
		public TcFileHeader() {
			MeasuringSystem = TeMeasuringSystem.METRIC;
		}
	}
}
