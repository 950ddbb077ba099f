/*
 * Times a named loading sequence as a stack of stages and estimates progress against the tick
 * total of the previous run. Reset reads that total from logs/loading/<name>.txt and restarts the
 * stopwatch. Push and Pop mark stage boundaries and trace each stage's time. Finish pops what
 * remains, traces the total and writes it back for the next run. Loader forwards every call to one
 * shared LoadContext.
 */
using System.Diagnostics;



namespace DORDEREN;

public class LoadContext
{
    private string               _name        = "";
    private long                 _cachedTotalTicks;
    private readonly Stopwatch   _timer = new();
    private long                 _ticks;
    private readonly Stack<string>   _stack = new();

    public void Reset(string inName)
    {
        _name = inName;

        // 1. Load last session's total duration from plain text file
        if (File.Exists(DataPath))
        {
            using var reader = new StreamReader(DataPath);

            string? firstLine = reader.ReadLine();

            // A missing file, a missing first line or unparsable text each leave the estimate at
            // 0, which GetProgress reports as -1.
            if (long.TryParse(firstLine ?? "0", out long ticks))
                _cachedTotalTicks = ticks;
            else
                _cachedTotalTicks = 0;
        }
        else
        {
            _cachedTotalTicks = 0;
        }

        // 2. Start current session measurement
        _ticks = 0;
        _timer.Reset();
        _timer.Start();
    }

    float _last;

    public void Finish()
    {
        _timer.Stop();

        // Popping the leftovers traces a timing line for each unfinished stage before the total is
        // written.
        while(_stack.Count > 0)
            Pop();
        
        Trace.WriteLine($"{_name} took {_timer.ElapsedMilliseconds}ms");

        // 3. Save current session total to plain text file (line 1 = Ticks)
        Directory.CreateDirectory(Path.GetDirectoryName(DataPath) ?? "");
        using var writer = new StreamWriter(DataPath);
        writer.WriteLine(_timer.ElapsedTicks.ToString());
    }

    public void Push(string stage)
    {
        // Empty stage names are ignored, so no stage is pushed for them.
        if(stage == "")
            return;
        
        _ticks = _timer.ElapsedTicks;
        _stack.Push(stage);
    }

    public void Pop()
    {
        if (_stack.Count == 0)
            return;
        
        string str = _stack.Pop();
        Trace.WriteLine($"{str} took {_timer.ElapsedMilliseconds - _last}ms");
        _last = _timer.ElapsedMilliseconds;
        _ticks = _timer.ElapsedTicks;
    }
    
    private string DataPath => "logs/loading/"+_name+".txt";
    
    public string Text => _stack.Count > 0 ? _stack.Peek() : ""; 
    
    /// <summary>
    /// Uses _ticks, which moves only on Push and Pop, not the live stopwatch. Example with 1000
    /// cached ticks: 500 gives 0.5, 995 gives 0.99 after the cap, and 1001 gives 1.
    /// </summary>
    public float GetProgress()
    {
        if (_cachedTotalTicks == 0) return -1.0f;           // First launch
        if (_ticks > _cachedTotalTicks) return 1.0f;        // Done

        // 99% max
        return float.Min(0.99f, (float)(_ticks / (double)_cachedTotalTicks));
    }

    public long EstimatedTicks => _cachedTotalTicks;
}

public static class Loader
{
    private static readonly LoadContext Context = new();
    
    public static void   Reset(string inScope)  => Context.Reset(inScope);
    public static void   Push(string inMessage) => Context.Push(inMessage);
    public static void   Pop()                  => Context.Pop();
    public static void   Finish()               => Context.Finish();

    public static string Text                   => Context.Text;
    public static float  Fraction               => Context.GetProgress();
    public static long   EstimatedTicks         => Context.EstimatedTicks;
}
