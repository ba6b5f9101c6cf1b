/*
 * Tracks one long-running task shown by the main window, with its text, step count and progress.
 * The constructor always sets the owner's progress range, but registers and shows the task only
 * when updateOwner is true.
 */
namespace MobileSheetsCompanion
{
    public class TaskProgress
    {
        #region Properties
        public string DisplayedText { get; set; }
        public int MaximumSteps { get; set; }
        public int Progress { get; set; }
        public MainWindow Owner { get; set; }
        public bool IsFinished { get; set; }
        #endregion

        #region constructor
        public TaskProgress(string initialText, int maximumSteps, MainWindow owner, bool updateOwner)
        {
            DisplayedText = initialText;
            MaximumSteps = maximumSteps;
            Owner = owner;
            IsFinished = false;
            owner.SetProgressRange(maximumSteps);
            if (updateOwner)
            {
                owner.AddTask(this);
                owner.UpdateTask(this);
            }
        }
        #endregion

        #region methods
        /// <summary>
        /// Set Progress or DisplayedText first, since this only pushes the current values to the
        /// owner.
        /// </summary>
        public void UpdateOwner()
        {
            Owner.UpdateTask(this);
        }
        #endregion
    }
}
