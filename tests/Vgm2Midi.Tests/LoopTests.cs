/*
 * Checks how the converter repeats a VGM file's looped part: extra passes with -l, the -f fade,
 * and the defaults of an old file version. Each song is an intro note on key 60 followed by the
 * eight Body notes, each 110 samples long. The loop starts at the first Body note.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static Vgm2Midi.Tests.Vgm;

namespace Vgm2Midi.Tests
{
    public class LoopTests
    {
        static readonly int[] Body = { 69, 71, 73, 74, 76, 78, 80, 81 };

        // A note on channel 0 at a MIDI key, 100 samples long.
        static IEnumerable<byte> Note( int Key )
        {
            // Key 60 gives 3579545 / (32 × 261.63) ≈ 427.6, rounded to 428.
            int Period = ( int )Math.Round( 3579545 / ( 32 * 440 * Math.Pow( 2, ( Key - 69 ) / 12.0 ) ) );

            return new[] { Tone( 0, Period ), Level( 0, 0 ), Wait( 100 ), Level( 0, 15 ), Wait( 10 ) }.SelectMany( b => b );
        }

        // An intro note, then the loop body, then the end marker.
        static byte[] Song( int Version )
        {
            byte[] Intro = Note( 60 ).ToArray( );
            byte[] Data = Intro.Concat( Body.SelectMany( Note ) ).Append( ( byte )0x66 ).ToArray( );

            return Make( Data, Version, LoopAt: Intro.Length );
        }

        [Fact]
        public void LoopSwitchPlaysTheLoopBodyAgain( )
        {
            var Presses = Keys( Convert( Song( 0x150 ), "-l", "2" ) ).Where( k => k.StartsWith( "on" ) );

            // -l 2 is expected to play the body three times and the intro only once.
            Assert.Equal( new[] { 60 }.Concat( Body ).Concat( Body ).Concat( Body ).Select( k => "on 0 " + k ), Presses );
        }

        [Fact]
        public void FadeoutStepsTheVolumeDownToSilence( )
        {
            // Only volume events after the first sixteen are checked, and they must never rise.
            var Volumes = Controllers( Convert( Song( 0x150 ), "-l", "1", "-f", "50" ), 0x07 ).Skip( 16 ).Select( e => e.Data2 ).ToList( );

            Assert.True( Volumes.Count > 10 );
            Assert.Equal( Volumes.OrderByDescending( v => v ), Volumes );
            Assert.Equal( 0, Volumes.Last( ) );
        }

        [Fact]
        public void FadeoutLastsItsTimeThroughSilence( )
        {
            // The loop: a note, then 400 ms of silence in 10 ms waits; fading over a second replays it three times.
            byte[] Data = Note( 69 ).Concat( Enumerable.Repeat( Wait( 441 ), 40 ).SelectMany( w => w ) ).Append( ( byte )0x66 ).ToArray( );
            var Presses = Keys( Convert( Make( Data, LoopAt: 0 ), "-l", "1", "-f", "1000" ), true ).Where( k => k.Contains( "on" ) );

            // One pass is 110 + 40 × 441 = 17750 samples, so the presses fall at its multiples.
            Assert.Equal( new[] { "0 on 0 69", "17750 on 0 69", "35500 on 0 69", "53250 on 0 69" }, Presses );
        }

        [Fact]
        public void OldFileWithoutTagsEndsAndLoops( )
        {
            var Notes = Keys( Convert( Song( 0x101 ) ) );

            // Without switches, the expected 17 presses mean the body plays twice before the file
            // ends.
            Assert.Equal( 1 + Body.Length * 2, Notes.Count( k => k.StartsWith( "on" ) ) );
            Assert.Equal( "off 0 81", Notes.Last( ) );
        }
    }
}
