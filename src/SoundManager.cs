/*
 * Plays named sounds from the Content/Sounds folder. The first request for a name loads its wav
 * file and caches it, and each play makes a new instance that stays tracked until it has stopped.
 * Every play first disposes and forgets the tracked instances that have stopped or were disposed,
 * and StopSound ends one early.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework.Audio;

namespace ABB
{
    /// <summary>
    /// Plays the sounds in Content/Sounds by name (name.wav), loading each once.
    /// </summary>
    class SoundManager
    {
        public static SoundManager instance;

        readonly Dictionary<string, SoundEffect> sounds = new Dictionary<string, SoundEffect>();
        readonly List<SoundEffectInstance> playing = new List<SoundEffectInstance>();

        public SoundEffectInstance PlaySound(string name, bool loop = false)
        {
            SoundEffect sound;
            if (!sounds.TryGetValue(name, out sound))
            {
                // If this load throws, nothing is cached, so the next request for the name tries
                // the file again.
                sound = SoundEffect.FromFile(Path.Combine(AppContext.BaseDirectory, "Content", "Sounds", name + ".wav"));
                sounds[name] = sound;
            }
            // Each playing sound holds one of the few sound sources until it is disposed.
            playing.RemoveAll(t =>
            {
                bool done = t.IsDisposed || t.State == SoundState.Stopped;
                if (done) t.Dispose();
                return done;
            });
            SoundEffectInstance track = sound.CreateInstance();
            playing.Add(track);
            track.IsLooped = loop;
            track.Play();
            return track;
        }

        public void StopSound(SoundEffectInstance track)
        {
            track.Stop();
            track.Dispose();
        }
    }

    static class SoundTrackExtensions
    {
        /// <summary>
        /// C# extension member block: it lets callers write track.IsPlaying on any
        /// SoundEffectInstance.
        /// </summary>
        extension(SoundEffectInstance track)
        {
            public bool IsPlaying
            {
                // A disposed instance counts as not playing, and its State is never read.
                get { return !track.IsDisposed && track.State == SoundState.Playing; }
            }
        }
    }
}
