using System;

namespace RenviRio.Communication {
	/// <summary>
	/// This class wraps Device time so that it can be mocked in unit tests.
	/// </summary>
	public class DateTimeWrapper : IDateTimeProvider {
		/// <summary>
		/// Wrapped MinValue DateTime property.
		/// </summary>
		/// <remarks>
		/// I know it's redundant but I think it looks prettier.
		/// Have at it.
		/// </remarks>
		public DateTime MinValue { get { return DateTime.MinValue; } }

		/// <summary>
		/// Wraps Now DateTime property.
		/// </summary>
		public DateTime Now { get { return DateTime.Now; } }
	}
}
