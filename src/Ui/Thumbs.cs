/*
 * Serves thumbnail requests that items raise through Item.ThumbWanted, which Start hooks up once
 * before launching two low-priority background threads. Requests go on the front of a shared list
 * under one lock, so the newest is drawn first, and a capped queue of drawn items frees the oldest
 * thumbnail once more than 4000 are held.
 */
using System;
using System.Collections.Generic;
using Darkroom.Core;

namespace Darkroom.Ui;

/// <summary>
/// Makes picture previews on two background threads, the most recently requested first.
/// </summary>
public static class Thumbs
{
    private const int Side = 176;
    private const int Keep = 4000;

    private static bool _started;

    public static void Start()
    {
        if (_started) return;
        _started = true;
        Item.ThumbWanted = Want;
        for (int i = 0; i < 2; i++)
        {
            var t = new System.Threading.Thread(Work) { IsBackground = true, Priority = System.Threading.ThreadPriority.BelowNormal, Name = "Darkroom thumbnails" };
            t.Start();
        }
    }

    private static readonly LinkedList<Item> Waiting = new();
    private static readonly Queue<Item> Drawn = new();
    private static readonly object Gate = new();

    private static void Want(Item item)
    {
        // Pulse wakes one waiting worker; a busy worker picks the request up when it next checks
        // the list.
        lock (Gate) { Waiting.AddFirst(item); System.Threading.Monitor.Pulse(Gate); }
    }

    private static void Work()
    {
        while (true)
        {
            Item item;
            lock (Gate)
            {
                while (Waiting.Count == 0) System.Threading.Monitor.Wait(Gate);
                item = Waiting.First!.Value;
                Waiting.RemoveFirst();
            }
            if (item.HasProblem) continue;
            // Requests taken while not allowed are dropped, not put back; clearing ThumbAsked lets
            // the item ask again when it is next shown.
            if (!Session.Allowed()) { item.ThumbAsked = false; continue; }
            try
            {
                var problem = Engine.Damage(item.Info);
                if (problem != null) { item.MarkUnreadable(problem); continue; }
                item.Thumb = BeforeAfter.Bitmap(Engine.Thumbnail(item.Info, Side, new Job()));
                Item? evicted = null;
                lock (Gate)
                {
                    Drawn.Enqueue(item);
                    if (Drawn.Count > Keep) evicted = Drawn.Dequeue();
                }
                // The evicted item's thumbnail is dropped and its request flag reset so it can ask
                // again; if the evicted entry is the item just drawn, it is left alone.
                if (evicted != null && !ReferenceEquals(evicted, item)) { evicted.ThumbAsked = false; evicted.Thumb = null; }
            }
            catch (Exception e)
            {
                // A status already set is kept; only an item without one gets the failure reason.
                if (item.Status.Length == 0) { item.Status = "Cannot be shown: " + Engine.Reason(e, item.Info.Kind); item.Tone = "bad"; }
            }
        }
    }
}
