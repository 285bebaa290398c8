/*
 * Pairs a server object with the exception it raised; ToString gives "QName: message".
 */
using System;

namespace Melretro.SQLsafe.Shared.Service.Defrag
{
	public sealed class DxServerObjectError
	{
		public readonly Exception Exception;
		public readonly DxServerObject Object;

		public DxServerObjectError(DxServerObject obj, Exception e)
		{
			Object = obj;
			Exception = e;
		}

		public override string ToString()
		{
			return string.Format("{0}: {1}", Object.QName, Exception.Message);
		}
	}
}
