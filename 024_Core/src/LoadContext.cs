/*
 * Times a named loading run and estimates progress from the ticks the previous run with that name
 * took, kept in a text file under logs/loading. Reset reads the estimate and starts the stopwatch.
 * Push and Pop mark stages and trace their times. Finish drains the stages and saves this run's
 * total.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Core.Files.Paths;

namespace Core;

/// <summary>
/// A text based progress and estimation class.
/// </summary>
public class LoadContext
{
	private string _name = "";
	private readonly Stopwatch _timer = new();
	private long _cachedTotalTicks;
	private long _ticks;
	private float _last;
	private readonly Stack<string> _stack = new();

	private string DataPath => "logs/loading/" + _name + ".txt";

	public void Reset(string inName)
	{
		_name = inName;
		if (File.Exists(DataPath))
		{
			using var reader = new StreamReader(DataPath);
			_cachedTotalTicks = long.TryParse(reader.ReadLine() ?? "0", out var ticks) ? ticks : 0;
		}
		else
		{
			_cachedTotalTicks = 0;
		}

		_ticks = 0;
		_timer.Reset();
		_timer.Start();
	}

	public void Finish()
	{
		_timer.Stop();
		while (_stack.Count > 0) //idc if this drains the stack
		{
			Pop();
		}

		Trace.WriteLine($"{_name} took {_timer.ElapsedMilliseconds}ms");
		Directory.CreateDirectory(Path.GetDirectoryName(DataPath) ?? "");
		using var writer = new StreamWriter(DataPath);
		writer.WriteLine(_timer.ElapsedTicks.ToString());
	}

	public void Push(string stage)
	{
		if (stage == "") return;
		_ticks = _timer.ElapsedTicks;
		_stack.Push(stage);
	}

	public void Pop()
	{
		if (_stack.Count == 0) return;
		var stage = _stack.Pop();
		// A stage's time is measured from the previous Pop, not from its own Push.
		Trace.WriteLine($"{stage} took {_timer.ElapsedMilliseconds - _last}ms");
		_last = _timer.ElapsedMilliseconds;
		_ticks = _timer.ElapsedTicks;
	}
	
	public string Text => _stack.Count > 0 ? _stack.Peek() : "";

	public float GetProgress()
	{
		// -1 means no estimate exists. _ticks advances only at Push and Pop, and the result stays
		// at or below 0.99 until the estimate is passed, e.g. 500 of 1000 ticks gives 0.5.
		if (_cachedTotalTicks == 0) return -1;
		if (_ticks > _cachedTotalTicks) return 1;
		return float.Min(0.99f, (float)((double)_ticks / _cachedTotalTicks));
	}

	public long EstimatedTicks => _cachedTotalTicks;
}
