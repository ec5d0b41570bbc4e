using Agilent.TMFramework.Connectivity;
using System;

namespace Agilent.TMFramework.Connectivity
{
	/// <summary>
	/// Carries a Bad488ImplementationReason and maps each known reason to fixed text. Any other
	/// value gets the generic unknown-error text.
	/// </summary>
	public class Bad488ImplementationException : System.Exception
	{
		private Bad488ImplementationReason m_reason;

		/// <summary>
		/// The base message is the enum name, but the Message override below is what callers see.
		/// </summary>
		public Bad488ImplementationException(Bad488ImplementationReason reason)
			: base (reason.ToString())
		{
			m_reason = reason;
		}

		// The word Message is the name of the property inherited from Exception,
		// so here we are overriding it.
		// Remember that we created a new enum value NoImplementationPresent that didn't
		// exist when the 488 libraries were given to us.
		public override string Message
		{
			get
			{
				if (m_reason == Bad488ImplementationReason.EDVROccurred)
					return "The EDVR System Error code was returned by the third-party 488 I/O API implementation";
				else if (m_reason == Bad488ImplementationReason.UnexpectedException)
					return "A Win32 Structured Exception or a C++ exception was illegally thrown by the third-party 488 I/O API implementation";
				else if (m_reason == Bad488ImplementationReason.NoImplementationPresent)
					return "No 3rd-party implementation of the 488 I/O API was present.";
				else
					return "An unknown, unrecoverable error occurred with the third-party 488 I/O API implementation";
			}
		}

		public virtual Bad488ImplementationReason Reason
		{
			get
			{
				return m_reason;
			}
		}
	}
}
