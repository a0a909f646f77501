/*
 * Wraps one CancellationToken that fires when either of two tokens fires; it converts implicitly
 * to CancellationToken and frees any linked source on Dispose. A linked CancellationTokenSource is
 * created only when both tokens are not None; otherwise the one that is not None is reused, and
 * nothing needs disposing.
 */
namespace DorlaTor.Core.Extensions
{
	public class LinkedCancellation : IDisposable
	{
		private readonly CancellationTokenSource linkedCancellationTokenSource;
		private readonly CancellationToken token;

		#region Constructors

		private LinkedCancellation(CancellationToken token, CancellationTokenSource linkedCancellationTokenSource)
		{
			this.linkedCancellationTokenSource = linkedCancellationTokenSource;
			this.token = token;
		}

		#endregion


		public static implicit operator CancellationToken(LinkedCancellation cancellation)
		{
			return cancellation?.token ?? CancellationToken.None;
		}

		public void Dispose()
		{
			this.linkedCancellationTokenSource?.Dispose();
		}

		#region Factory Methods

		public static LinkedCancellation Create(CancellationToken ct, CancellationTokenSource anotherCts)
		{
			return Create(ct, anotherCts?.Token ?? CancellationToken.None);
		}

		public static LinkedCancellation Create(CancellationToken ct, CancellationToken anotherCt)
		{
			CancellationTokenSource cts = null;

			if (ct != CancellationToken.None
			&& anotherCt != CancellationToken.None)
			{
				cts = CancellationTokenSource.CreateLinkedTokenSource(ct, anotherCt);
			}

			// For example, ct=None with anotherCt=X gives X, ct=Y with anotherCt=None gives Y, and
			// both None gives None.
			return new LinkedCancellation(cts?.Token ?? (anotherCt == CancellationToken.None ? ct : anotherCt), cts);
		}

		#endregion
	}
}
