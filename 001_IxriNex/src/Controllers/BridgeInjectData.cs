namespace IxriNex.Controllers {
   /// <summary>
   /// Mutable holder for two strings; each property only reads or writes its backing field, with no
   /// checks.
   /// </summary>
   public class BridgeInjectData {
      public string CommandData {
         get {
            return this.commandData;
         }

         set {
            this.commandData = value;
         }
      }


      public string WhoReceivedIt {
         get {
            return this.whoReceivedIt;
         }

         set {
            this.whoReceivedIt = value;
         }
      }


      /// <summary>
      /// Both fields start empty, so an unset property reads as an empty string, though a setter
      /// may still store null.
      /// </summary>
      private string commandData = string.Empty;
      private string whoReceivedIt = string.Empty;
   }
}
