namespace IxriNex.Helpers;

/// <summary>
/// Dispose pattern for classes that only hold managed resources: the first Dispose calls
/// DisposeManaged once, later calls do nothing.
/// </summary>
public abstract class DisposableBase : IDisposable
{
	private int _disposed;

	public void Dispose()
	{
		if (Interlocked.Exchange(ref _disposed, 1) != 0)
			return;
		DisposeManaged();
		GC.SuppressFinalize(this);
	}

	protected virtual void DisposeManaged()
	{
	}
}
