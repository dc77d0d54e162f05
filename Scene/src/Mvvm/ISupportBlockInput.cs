namespace Scene.Mvvm
{
     /// <summary>
     /// ISupportBlockInput is used to block input events (mouse/keyboard) while
     /// there is an asynchronous operation waiting for completion with a UI.
     /// Typically this happens when an overlapping popup window is shown with
     /// the main window and such an event may cause a re-entrancy issue.
     /// </summary>
     public interface ISupportBlockInput
     {
          void BlockInput();
          bool UnblockInput(bool force);
          /// <summary>
          /// Lets input handlers check before reacting to mouse or keyboard events.
          /// </summary>
          bool IsInputBlocked { get; }
     }
}
