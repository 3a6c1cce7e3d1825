/*
 * Defines an exception family rooted in IKSException, so one catch of the base type covers license
 * and login failures alike. Each license subclass fixes its own Russian message, while the login
 * exception takes its message from the caller.
 */
using System;

namespace TelnoLio.IKS.Utils
{
	public class IKSException : Exception
	{
		public IKSException(string message) : base(message) { }
	}

	public class IKSIncorrectLicenseFileException : IKSException
	{
		public IKSIncorrectLicenseFileException() :
			base("Файл лицензии не соответствует аппаратной конфигурации сервера (сгенерирован для другой системы) или повреждён (некорректен)") { }
	}

	public class IKSEmptyLicenseFileException : IKSException
	{
		public IKSEmptyLicenseFileException() : base("Файл лицензии пуст (не содержит данных)") { }
	}

	public class IKSLicenseExpirateException : IKSException
	{
		private DateTime _expirationDate;

		/// <summary>
		/// The date enters the message through DateTime's default formatting, which follows the
		/// current culture.
		/// </summary>
		public IKSLicenseExpirateException(DateTime expirationDate) :
			base("Истёк срок действия лицензии (лицензия действительна до " + expirationDate + ")")
		{
			_expirationDate = expirationDate;
		}
	}

	public class IKSFailedLoginException : IKSException
	{
		public IKSFailedLoginException(string message) : base(message) { }
	}
}
