namespace Agilent.TMFramework.Connectivity
{
   /// <summary>
   /// Enumerate possible reasons for a bad 488 implementation
   /// </summary>
   public enum Bad488ImplementationReason
   {
      /// <summary>
      /// No driver is present to communicate with this device
      /// </summary>
      NoImplementationPresent = 2,
      /// <summary>
      /// Some EDVR error occurred during operation
      /// </summary>
      EDVROccurred = 1,
      /// <summary>
      /// An unexpected exception occurred during some operation
      /// </summary>
      UnexpectedException = 3
   }
}
