using System.Runtime.InteropServices;

namespace DorlaTor.Core.Extensions
{
	/// <summary>
	/// Provides helper methods for working with COM interoperability.
	/// </summary>
	public static class COMHelper
	{
		/// <summary>
		/// Severity code indicating success.
		/// </summary>
		public const int SEVERITY_SUCCESS = 0;

		/// <summary>
		/// Severity code indicating an error.
		/// </summary>
		public const int SEVERITY_ERROR = 1;

		/// <summary>
		/// Creates an HRESULT value by combining severity, facility, and code.
		/// </summary>
		/// <param name="severity">Severity level (SUCCESS or ERROR).</param>
		/// <param name="facility">Facility code.</param>
		/// <param name="code">Detailed error or status code.</param>
		/// <returns>A formatted HRESULT value.</returns>
		public static int MakeHRESULT(int severity, int facility, int code)
		{
			// Severity 1 sets bit 31, so error results are negative ints; MakeHRESULT(1, 7, 5) is
			// 0x80070005. Facility and code are not masked, so callers must keep facility within
			// 0..0x1FFF and code within 0..0xFFFF, or they spill into other fields.
			return (severity << 31) | (facility << 16) | code;
		}

		/// <summary>
		/// Creates a success HRESULT from a given facility and code.
		/// </summary>
		public static int Make_S_HRESULT(int facility, int code)
		{
			return MakeHRESULT(SEVERITY_SUCCESS, facility, code);
		}

		/// <summary>
		/// Creates an error HRESULT from a given facility and code.
		/// </summary>
		public static int Make_E_HRESULT(int facility, int code)
		{
			return MakeHRESULT(SEVERITY_ERROR, facility, code);
		}

		/// <summary>
		/// Extracts the facility code from an HRESULT.
		/// </summary>
		public static int HRESULT_FACILITY(int hResult)
		{
			// Keeps bits 16 to 28. Bit 31 is left out because the shift is arithmetic.
			return (hResult >> 16) & 0x1FFF;
		}

		/// <summary>
		/// Extracts the severity code from an HRESULT.
		/// </summary>
		public static int HRESULT_SEVERITY(int hResult)
		{
			// The shift of a negative value gives -1, and the mask reduces it to 0 or 1.
			return (hResult >> 31) & 0x0001;
		}

		/// <summary>
		/// Extracts the error code (detailed code) from an HRESULT.
		/// </summary>
		public static int HRESULT_CODE(int hResult)
		{
			return hResult & 0xFFFF;
		}

		/// <summary>
		/// Parses an HRESULT into its components: severity, facility, and code.
		/// </summary>
		public static (int Severity, int Facility, int Code) ParseHRESULT(int hResult)
		{
			int severity = HRESULT_SEVERITY(hResult);
			int facility = HRESULT_FACILITY(hResult);
			int code = HRESULT_CODE(hResult);

			return (severity, facility, code);
		}

		/// <summary>
		/// Determines whether an HRESULT indicates success.
		/// </summary>
		public static bool SUCCEEDED(int hResult)
		{
			// Any result with bit 31 clear, meaning any non-negative value, counts as success, not
			// only zero.
			return HRESULT_SEVERITY(hResult) == SEVERITY_SUCCESS;
		}

		/// <summary>
		/// Retrieves a COM interface pointer from an object.
		/// </summary>
		/// <param name="sourceObject">The object from which to retrieve the interface.</param>
		/// <typeparam name="T">The interface type to retrieve.</typeparam>
		/// <returns>The interface instance.</returns>
		/// <exception cref="COMException">Thrown if the interface could not be retrieved.</exception>
		public static T QueryInterface<T>(object sourceObject)
		{
			// T must be an interface type carrying a COM GUID; the type's GUID is used as the IID.
			Guid iid = typeof(T).GUID;
			IntPtr unknown = Marshal.GetIUnknownForObject(sourceObject);
			IntPtr ptr = IntPtr.Zero;
			try
			{
				var errorCode = Marshal.QueryInterface(unknown, ref iid, out ptr);
				// A nonzero result becomes a COMException whose ErrorCode is that HRESULT.
				if (errorCode != 0)
					throw new COMException("Failed to retrieve interface " + typeof(T).Name, errorCode);

				return (T)Marshal.GetObjectForIUnknown(ptr);
			}
			finally
			{
				// Both pointers carry a reference of their own; the returned object holds its own.
				Marshal.Release(unknown);
				if (ptr != IntPtr.Zero)
					Marshal.Release(ptr);
			}
		}
	}
}
