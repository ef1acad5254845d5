/*
 * Runs the built converter end to end on small VGM files and checks the MIDI it writes or the text
 * it prints. Each test flattens VGM command byte arrays with SelectMany and wraps them with Make.
 * It then calls Convert, which uses a fresh temporary folder, or calls Run directly when it needs
 * extra files in the folder or the console output. Expected times are the running sum of the
 * waits, in samples.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;
using static Vgm2Midi.Tests.Vgm;

namespace Vgm2Midi.Tests
{
    public class ConversionTests
    {
        // Tone periods of A440 (key 69) and A880 (key 81) at the PSG clock.
        const int A440 = 254;
        /// <summary>
        /// Both are 3579545 / (32 × frequency) truncated: about 254.2 and 127.1.
        /// </summary>
        const int A880 = 127;

        static byte[] TwoTones( )
        {
            // Channel 0 sounds from sample 0 to 300 and channel 1 from 100 to 500. The 0x4F Game
            // Gear stereo byte 0x21 sets bits 0 and 5, which SN76489.WriteStereoByte reads as
            // channel 0 right and channel 1 left.
            return new[] { Tone( 0, A440 ), Level( 0, 0 ), Wait( 100 ), Tone( 1, A880 ), Level( 1, 0 ), new byte[] { 0x4F, 0x21 },
                           Wait( 200 ), Level( 0, 15 ), Wait( 200 ), Level( 1, 15 ), Wait( 10 ), new byte[] { 0x66 } }.SelectMany( b => b ).ToArray( );
        }

        [Fact]
        public void PsgTonesBecomeNotesOnTheirChannels( )
        {
            var Events = Convert( Make( TwoTones( ) ) );

            Assert.Equal( new[] { "0 on 0 69", "100 on 1 81", "300 off 0 69", "500 off 1 81" }, Keys( Events, true ) );
            // Attenuation 0 is expected as velocity 120.
            Assert.Equal( 120, Events.First( e => e.Kind == 0x90 ).Data2 );

            // Game Gear stereo: channel 0 on the right only, channel 1 on the left only (plus its default 32).
            Assert.Equal( new[] { "0 127", "1 32" }, Controllers( Events, 0x0A ).Select( e => e.Channel + " " + e.Data2 ) );
        }

        [Fact]
        public void FixedRateNoiseIsPercussionOnChannel9( )
        {
            // Rates 0-2 in turn, then rate 3 at tone 2's period, each switched on and off.
            var Data = Tone( 2, A440 ).ToList( );

            for ( int Rate = 0; Rate < 4; Rate++ )
            {
                // 0xE0 | Rate latches channel 3's noise register with Rate in its low bits.
                Data.AddRange( new[] { Psg( 0xE0 | Rate ), Level( 3, 0 ), Wait( 100 ), Level( 3, 15 ), Wait( 100 ) }.SelectMany( b => b ) );
            }

            // -p gives keys 60, 61 and 62 to noise rates 0, 1 and 2, and LfsrWidth lands in header
            // byte 0x2A.
            var Events = Convert( Make( Data.Append( ( byte )0x66 ).ToArray( ), LfsrWidth: 15 ), "-p", "60", "61", "62" );

            // A440 over the header's register width of 15 is 29.4 Hz, key 22 (with the default 16, key 21).
            Assert.Equal( new[] { "on 9 60", "off 9 60", "on 9 61", "off 9 61", "on 9 62", "off 9 62", "on 3 22", "off 3 22" }, Keys( Events ) );
        }

        [Fact]
        public void Ym2413ChannelsPlayTheirInstruments( )
        {
            // F-number 290, block 4, key on: A440 at the NTSC clock.
            byte[] Data = new[] { Ym( 0x10, 290 & 0xFF ), Ym( 0x30, 0x10 ), Ym( 0x20, 0x18 | 290 >> 8 ), Wait( 1000 ), Ym( 0x20, 0 ), Wait( 100 ),
                                  Ym( 0x11, 290 & 0xFF ), Ym( 0x31, 0x60 ), Ym( 0x21, 0x18 | 290 >> 8 ), Wait( 100 ),
                                  Ym( 0x01, 0x02 ), Ym( 0x12, 290 & 0xFF ), Ym( 0x32, 0x00 ), Ym( 0x22, 0x18 | 290 >> 8 ), Wait( 100 ), new byte[] { 0x66 } }
                                  .SelectMany( b => b ).ToArray( );

            // With a YM2413 clock given, Make writes no PSG clock. 290 & 0xFF = 34 is the
            // F-number's low byte, and 0x18 | 1 is key on, block 4 and F-number bit 8.
            // YM2413.UpdateChannels turns these into 290 × 16 × (3579545 / 72) / 2^19 ≈ 440 Hz.
            var Events = Convert( Make( Data, Ym2413Clock: 3579545 ) );

            // Violin on channel 4; the oboe's carrier and a user instrument with MULT 2 play an octave up.
            Assert.Equal( new[] { "0 on 4 69", "1000 off 4 69", "1100 on 5 81", "1200 on 6 81" }, Keys( Events, true ) );
            // Instrument 6's ROM MULT pair is {1, 2}, and register 1 = 0x02 gives the user carrier
            // MULT 2, so both play 880 Hz, key 81.
            Assert.Equal( new[] { "4 40", "5 68", "6 4" }, Events.Where( e => e.Kind == 0xC0 && e.Channel >= 4 ).Select( e => e.Channel + " " + e.Data1 ) );
            // Register 0x30's low nibble 0 is YM2413 volume 15, expected as velocity 127.
            Assert.Equal( 127, Events.First( e => e.Kind == 0x90 ).Data2 );
        }

        [Fact]
        public void VgzConvertsLikeVgmAndShowsTags( )
        {
            string Folder = NewFolder( );
            // The GD3 strings are in field order, and the printed title uses slots 2, 0 and 6.
            byte[] Bytes = Make( TwoTones( ), Gd3: new[] { "Track", "", "Game", "", "Sega Master System", "", "Author", "", "1986", "Me", "" } );
            File.WriteAllBytes( Path.Combine( Folder, "plain.vgm" ), Bytes );

            using ( var Zipped = new GZipStream( File.Create( Path.Combine( Folder, "zipped.vgz" ) ), CompressionMode.Compress ) )
            {
                // Disposing the stream at the end of the using block finishes the gzip data before
                // the program reads it.
                Zipped.Write( Bytes );
            }

            Run( Folder, "plain.vgm" );
            Assert.Contains( "Converting: Game - Track [Author]", Run( Folder, "zipped.vgz" ) );

            byte[] Midi = File.ReadAllBytes( Path.Combine( Folder, "zipped.mid" ) );
            Assert.Equal( File.ReadAllBytes( Path.Combine( Folder, "plain.mid" ) ), Midi );
            Assert.Equal( 4, Keys( ReadMidi( Midi ) ).Count );
        }

        [Theory]
        [InlineData( false )]
        [InlineData( true )]
        public void SwitchesAndDefaultsSetPatchesKeysPanAndVolume( bool FromDefaults )
        {
            string Folder = NewFolder( );
            File.WriteAllBytes( Path.Combine( Folder, "song.vgm" ), Make( TwoTones( ) ) );
            string Output;

            if ( FromDefaults )
            {
                // Names are expected to match in any case, and ';' to start a comment even after a
                // value. An unknown name should be reported while the rest still loads.
                File.WriteAllText( Path.Combine( Folder, "defaults.txt" ),
                    "; my defaults\nInstrument0 = 1\ninstrument1=2\ninstrument2=3\ninstrument3=4\na440=57\n" +
                    "stereo0=10\nstereo1=20\nstereo2=30\nstereo3=40\nvolume0=100\nvolume1=90 ; quieter\nvolume2=80\nvolume3=70\nbogus=1\n" );
                Output = Run( Folder, "song.vgm" );
                Assert.Contains( "Variable bogus not understood.", Output );
                Assert.Contains( "Defaults loaded.", Output );
            }
            else
            {
                Output = Run( Folder, "-i", "1", "2", "3", "4", "-a", "57", "-s", "10", "20", "30", "40", "-v", "100", "90", "80", "70", "song.vgm" );
            }

            var Events = ReadMidi( File.ReadAllBytes( Path.Combine( Folder, "song.mid" ) ) );

            // Instrument numbers count from 1, so values 1 to 4 become programs 0 to 3.
            Assert.Equal( new[] { "0 0", "1 1", "2 2", "3 3" }, Events.Where( e => e.Kind == 0xC0 ).Select( e => e.Channel + " " + e.Data1 ) );
            // A440 at key 57 lowers every key by 12: 69 becomes 57 and 81 becomes 69.
            Assert.Equal( new[] { "on 0 57", "on 1 69", "off 0 57", "off 1 69" }, Keys( Events ) );

            // Channel 0 starts at the centre shifted by its stereo width, then the Game Gear stereo pans it hard right.
            Assert.Equal( new[] { "0 74", "0 127", "1 20" }, Controllers( Events, 0x0A ).Select( e => e.Channel + " " + e.Data2 ) );
            Assert.Equal( new[] { "0 100", "1 90" }, Controllers( Events, 0x07 ).Skip( 16 ).Select( e => e.Channel + " " + e.Data2 ) );
        }

        [Fact]
        public void BadCommandsAndFilesAreReported( )
        {
            string Folder = NewFolder( );

            Assert.Contains( "Please see readme.htm for instructions!", Run( Folder ) );
            // No song.vgm exists in this folder, so these runs test the messages for the arguments
            // alone.
            Assert.Contains( "-i switch requires four following arguments!", Run( Folder, "-i", "1", "2", "song.vgm" ) );
            Assert.Contains( "Command-line error:", Run( Folder, "-l", "many", "song.vgm" ) );
            Assert.Contains( "No filename specified!", Run( Folder, "-a", "60" ) );

            // A gzipped file that holds no VGM.
            using ( var Zipped = new GZipStream( File.Create( Path.Combine( Folder, "song.vgz" ) ), CompressionMode.Compress ) )
            {
                Zipped.Write( "RIFF and more"u8 );
            }

            // The data decompresses but starts with RIFF, not a VGM header, and no song.mid may be
            // left behind.
            Assert.Contains( "Error loading VGM file: File does not have a valid VGM header.", Run( Folder, "song.vgz" ) );
            Assert.False( File.Exists( Path.Combine( Folder, "song.mid" ) ) );
        }
    }
}
