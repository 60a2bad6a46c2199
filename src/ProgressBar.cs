/*
 * Shows an indeterminate loading indicator: a marquee slides across a fixed grey track on a
 * scheduler tick every 16 ms, above a status label. SwitchToFailed hides both behind an error
 * label and pauses the tick. SwitchToLoading or SetJobUpdate restore the loading view and resume
 * the tick, while Stop only pauses the animation.
 */
using UnityEngine.UIElements;

public class ProgressBar : VisualElement
{
    /// <summary>
    /// Marquee left edge as a percentage of track width, cycling from -25 to just past 100.
    /// </summary>
    private float _position = 0;
    private float _speed = 60;
    private VisualElement _marquee;
    private VisualElement _progressContainer;
    private Label _pendingJobsLabel;
    private Label _errorLabel;
    private IVisualElementScheduledItem _updateJob;
    public JobUpdate jobUpdate;


    private void Update()
    {
        // Adds speed times one 60th of a second, so 60 × 0.0166… is about 1 percent per tick; a
        // pass from -25 to past 100 takes about 125 ticks, nominally two seconds.
        _position += _speed * 0.016666668f;
        if (_position > 100)
        {
            // Restarts off the left edge; the track's hidden overflow clips whatever lies outside
            // it.
            _position = -25;
        }

        _marquee.style.left = Length.Percent(_position);
    }

    public ProgressBar()
    {
        AddToClassList("loading-screen");
        style.flexDirection = FlexDirection.Column;
        style.alignItems = Align.Center;
        style.marginRight = 8f;

        // outer empty progress bar
        _progressContainer = new VisualElement();
        _progressContainer.style.width = 300;
        _progressContainer.style.height = 10;
        _progressContainer.style.backgroundColor = new UnityEngine.Color(0.8f, 0.8f, 0.8f, 1f);
        _progressContainer.style.overflow = Overflow.Hidden;
        _progressContainer.style.position = Position.Relative;
        _progressContainer.style.marginBottom = 8f;
        Add(_progressContainer);

        // inner progress bar
        _marquee = new VisualElement();
        _marquee.AddToClassList("marquee");
        _progressContainer.Add(_marquee);

        // The handle is kept so failure and Stop can pause the animation and recovery can resume
        // it.
        _updateJob = schedule.Execute(Update).Every(16);

        _pendingJobsLabel = new Label();
        // No update is assigned during construction, so this starts as the loading text until
        // SetJobUpdate runs.
        _pendingJobsLabel.text = jobUpdate == null ? "Loading..." : jobUpdate.message;
        Add(_pendingJobsLabel);
    }

    public void SwitchToFailed(string errorMessage = "Failed to load")
    {
        _progressContainer.style.display = DisplayStyle.None;
        _pendingJobsLabel.style.display = DisplayStyle.None;
        _errorLabel = new Label();
        _errorLabel.text = errorMessage;
        _errorLabel.AddToClassList("error-label");
        _errorLabel.style.display = DisplayStyle.Flex;
        Add(_errorLabel);
        _updateJob.Pause();
    }

    public void SwitchToLoading()
    {
        // _errorLabel exists only once SwitchToFailed has run; until then there is none to hide.
        if (_errorLabel != null) _errorLabel.style.display = DisplayStyle.None;
        _progressContainer.style.display = DisplayStyle.Flex;
        _pendingJobsLabel.style.display = DisplayStyle.Flex;
        _updateJob.Resume();
    }

    public void SetJobUpdate(JobUpdate jobUpdate)
    {
        this.jobUpdate = jobUpdate;
        // Leaves the failed view only when the error label is currently shown.
        if (_errorLabel != null && _errorLabel.style.display == DisplayStyle.Flex)
        {
            _errorLabel.style.display = DisplayStyle.None;
            _progressContainer.style.display = DisplayStyle.Flex;
            _pendingJobsLabel.style.display = DisplayStyle.Flex;
            _updateJob.Resume();
        }
        _pendingJobsLabel.text = jobUpdate == null ? "Loading..." : jobUpdate.message;
    }
    public void Stop()
    {
        _updateJob.Pause();
    }
}
