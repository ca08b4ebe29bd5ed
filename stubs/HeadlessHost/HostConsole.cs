// Part of the headless host: the console it talks through. Lines it says go to the output; a
// question waits for the next answer line.
namespace norbeLix.HeadlessHost;

public sealed class HostConsole(TextWriter output)
{
    private readonly Queue<(string Question, TaskCompletionSource<string> Answer)> _questions = new();

    public event Action<string>? Asked;

    public void Say(string line)
    {
        lock (output)
            output.WriteLine(line);
    }

    public Task<string> Ask(string question)
    {
        var answer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_questions)
            _questions.Enqueue((question, answer));
        Say(question);
        Asked?.Invoke(question);
        return answer.Task;
    }

    public string? PendingQuestion
    {
        get
        {
            lock (_questions)
                return _questions.Count > 0 ? _questions.Peek().Question : null;
        }
    }

    /// <summary>
    /// Answers the oldest open question; false when none is open.
    /// </summary>
    public bool Answer(string line)
    {
        TaskCompletionSource<string> answer;
        lock (_questions)
        {
            if (_questions.Count == 0)
                return false;
            answer = _questions.Dequeue().Answer;
        }
        answer.SetResult(line);
        return true;
    }
}
