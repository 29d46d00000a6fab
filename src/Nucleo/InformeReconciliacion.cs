namespace QuadeNia.Nucleo;

/// <summary>
/// Acumula los movimientos aplicados por la reconciliación hasta que se toman como
/// informe: plataforma=windows;altas=N;bajas=N;renombres=N;diferidas=N y, si se
/// midió, ;ms=N con la mayor duración.
/// </summary>
public static class InformeReconciliacion
{
	static readonly object Cerrojo = new();
	static int _altas, _bajas, _renombres, _diferidas;
	static long? _ms;

	public static void Sumar(int altas, int bajas, int renombres, int diferidas, long? ms)
	{
		// A call with no movements is dropped whole, so its ms never counts toward the maximum.
		if (altas + bajas + renombres + diferidas == 0) return;
		lock (Cerrojo)
		{
			_altas += altas;
			_bajas += bajas;
			_renombres += renombres;
			_diferidas += diferidas;
			if (ms is long m) _ms = _ms is long actual ? Math.Max(actual, m) : m;
		}
	}

	public static string Tomar()
	{
		lock (Cerrojo)
		{
			// With nothing accumulated this returns null and keeps any stored ms.
			if (_altas + _bajas + _renombres + _diferidas == 0) return null!;
			var s = $"plataforma=windows;altas={_altas};bajas={_bajas};renombres={_renombres};diferidas={_diferidas}"
				+ (_ms is long ms ? $";ms={ms}" : "");
			// Taking resets the totals, so each movement is reported only once.
			_altas = _bajas = _renombres = _diferidas = 0;
			_ms = null;
			return s;
		}
	}
}
