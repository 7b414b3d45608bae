/*
 * Holds bindable progress state and runs work one item at a time on the calling context. The value
 * is advanced before each item, and execution yields so that the UI can render. Each
 * ProgressWorkAsync overload starts progress, performs the work, and resets progress in a finally
 * block, which hides the bar even when the work throws. StartProgress and ResetProgress set the
 * range and visibility that the overloads rely on.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using Prism.Properties;

namespace Prism.Data;

public class ProgressManager : ObservableObject
{
    internal static bool EnableDebugMode = false;
    private int _progressMax;
    private int _progressMin;
    private Visibility _progressVisible;
    private int _progressValue;

    public ProgressManager()
    {
        // Starts hidden, with min, max and value at zero.
        ResetProgress();
    }


    public int ProgressValue
    {
        get => _progressValue;
        set
        {
            if (!SetProperty(ref _progressValue, value)) return;
            OnPropertyChanged(nameof(ProgressMessage));
        }
    }

    public int ProgressMin
    {
        get => _progressMin;
        set => SetProperty(ref _progressMin, value);
    }

    public int ProgressMax
    {
        get => _progressMax;
        set
        {
            SetProperty(ref _progressMax, value);
            OnPropertyChanged(nameof(ProgressMessage));
        }
    }

    public Visibility ProgressVisible
    {
        get => _progressVisible;
        set => SetProperty(ref _progressVisible, value);
    }

    /// <summary>
    /// The message shows the total count only; a change of ProgressValue still refreshes it.
    /// </summary>
    public string ProgressMessage => string.Format(Localization.PROCESSING_OBJECTS, ProgressMax);


    public void StartProgress(int min, int max)
    {
        ProgressMin = min;
        ProgressMax = max;

        ProgressVisible = Visibility.Visible;
    }

    public void ResetProgress()
    {
        ProgressMin = 0;
        ProgressMax = 0;
        ProgressValue = 0;
        ProgressVisible = Visibility.Hidden;
    }

    public void UpdateProgress(int i)
    {
        // Value is one-based; for three items it shows 1, 2 and 3 as each item begins.
        ProgressValue = i + 1;
    }

    // Progress Work Helpers >>
    public async Task ProgressWorkAsync<T>(IList<T> objects, Action<T> work)
    {
        // An empty list returns before progress is shown or reset.
        if (objects.Count == 0)
            return;
        StartProgress(0, objects.Count);
        try
        {
            for (var i = 0; i < objects.Count; i++)
            {
                UpdateProgress(i);
                // Awaiting an empty thread-pool task gives the UI a chance to render; with a
                // captured synchronization context, the work resumes on the original thread.
                await Task.Run(() => { });
                work(objects[i]);
            }
        }
        finally
        {
            ResetProgress();
        }
    }

    public async Task ProgressWorkAsync<T>(T obj, Action<T> work)
    {
        StartProgress(0, 1);
        try
        {
            // Yielding lets the progress bar appear before the single work call runs on the same
            // context.
            await Task.Yield();
            work(obj);
        }
        finally
        {
            ResetProgress();
        }
    }

    public async Task ProgressWorkAsync(Action work)
    {
        StartProgress(0, 1);
        try
        {
            await Task.Yield();
            work();
        }
        finally
        {
            ResetProgress();
        }
    }
    // << Progress Work Helpers 
}
