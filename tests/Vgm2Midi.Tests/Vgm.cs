/*
 * Builds VGM files from command bytes, runs the built converter as a separate dotnet process and
 * parses its single-track MIDI file into MidiEvent records. Psg, Tone, Level, Ym and Wait each
 * return one command's bytes, which tests flatten and hand to Make for the header and optional GD3
 * tag. Convert chains Make's output through Run and ReadMidi, and Keys and Controllers filter the
 * events for assertions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Vgm2Midi.Tests
{
    // One MIDI channel event: Kind is the status byte's high nibble (0x90 key press, ...).
    public record MidiEvent( int Time, int Kind, int Channel, int Data1, int Data2 );

    // Writes VGM files, runs the built program on them in a folder of its own and reads the MIDI back.
    public static class Vgm
    {
        public static byte[] Psg( params int[] Bytes )
        {
            // Every byte gets its own 0x50 PSG write command.
            return Bytes.SelectMany( b => new byte[] { 0x50, ( byte )b } ).ToArray( );
        }

        // Latch and data bytes that set a tone channel's 10-bit period.
        public static byte[] Tone( int Channel, int Period )
        {
            // << and & bind tighter than |. Period >> 4 holds the high six bits and stays a data
            // byte for periods under 1024. For example, 254 gives 0x8E, then 0x0F.
            return Psg( 0x80 | Channel << 5 | Period & 0x0F, Period >> 4 );
        }

        public static byte[] Level( int Channel, int Level )
        {
            // Level must be 0-15, or it spills into the channel bits.
            return Psg( 0x90 | Channel << 5 | Level );
        }

        public static byte[] Ym( int Reg, int Val )
        {
            return new byte[] { 0x51, ( byte )Reg, ( byte )Val };
        }

        public static byte[] Wait( int Samples )
        {
            // The sample count is 16-bit little-endian, so at most 65535; 441 is 10 ms at 44100
            // Hz.
            return new byte[] { 0x61, ( byte )Samples, ( byte )( Samples >> 8 ) };
        }

        // A whole file: LoopAt is an index into Data, or -1 for no loop.
        public static byte[] Make( byte[] Data, int Version = 0x150, int LoopAt = -1, uint Ym2413Clock = 0, byte LfsrWidth = 16, string[] Gd3 = null )
        {
            // From version 1.50 the header is 0x80 bytes with a data offset at 0x34; in older
            // files the data starts at 0x40.
            int HeaderSize = Version >= 0x150 ? 0x80 : 0x40;
            var Tag = new List<byte>( );

            if ( Gd3 != null )
            {
                byte[] Strings = Gd3.SelectMany( s => Encoding.Unicode.GetBytes( s + "\0" ) ).ToArray( );
                Tag.AddRange( Encoding.ASCII.GetBytes( "Gd3 " ) );
                // GD3 version 0x100, then the byte length of the null-terminated UTF-16 strings.
                Tag.AddRange( BitConverter.GetBytes( 0x100 ) );
                Tag.AddRange( BitConverter.GetBytes( Strings.Length ) );
                Tag.AddRange( Strings );
            }

            byte[] Header = new byte[HeaderSize];
            int Total = HeaderSize + Data.Length + Tag.Count;

            void Put( int Offset, uint Value ) => BitConverter.GetBytes( Value ).CopyTo( Header, Offset );

            Encoding.ASCII.GetBytes( "Vgm " ).CopyTo( Header, 0 );
            // VGM offsets count from their own field: end of file counts from 0x04, so it is Total
            // - 4.
            Put( 0x04, ( uint )( Total - 4 ) );
            Put( 0x08, ( uint )Version );
            // The PSG clock is set only when no YM2413 clock is given.
            Put( 0x0C, Ym2413Clock == 0 ? 3579545u : 0 );
            Put( 0x10, Ym2413Clock );
            // The tag starts at HeaderSize + Data.Length; 0 means there is no tag.
            Put( 0x14, Gd3 == null ? 0 : ( uint )( HeaderSize + Data.Length - 0x14 ) );

            if ( LoopAt >= 0 )
            {
                // Relative to 0x1C; 0x20 gets a fixed loop length of 1000 samples.
                Put( 0x1C, ( uint )( HeaderSize + LoopAt - 0x1C ) );
                Put( 0x20, 1000 );
            }

            Header[0x2A] = LfsrWidth;

            if ( Version >= 0x150 )
            {
                // 0x80 - 0x34 = 0x4C, so the data starts right after the header.
                Put( 0x34, ( uint )( HeaderSize - 0x34 ) );
            }

            return Header.Concat( Data ).Concat( Tag ).ToArray( );
        }

        // Runs the program in Folder, as a user would from there, and returns what it printed.
        public static string Run( string Folder, params string[] Args )
        {
            // Folder is the working directory, so the program's relative file names resolve there;
            // only standard output is captured.
            var Start = new ProcessStartInfo( "dotnet" ) { WorkingDirectory = Folder, RedirectStandardOutput = true };
            Start.ArgumentList.Add( typeof( VgmFile ).Assembly.Location );

            foreach ( string Arg in Args )
            {
                Start.ArgumentList.Add( Arg );
            }

            using Process Converter = Process.Start( Start );
            // Reading stdout before waiting keeps a full pipe buffer from blocking the process.
            var Output = Converter.StandardOutput.ReadToEndAsync( );

            if ( !Converter.WaitForExit( 30000 ) )
            {
                Converter.Kill( );
                Assert.Fail( "The conversion never ended." );
            }

            return Output.Result;
        }

        public static string NewFolder( )
        {
            return Directory.CreateTempSubdirectory( "vgm2midi" ).FullName;
        }

        // Writes Bytes as song.vgm in a new folder, converts it and reads song.mid.
        public static List<MidiEvent> Convert( byte[] Bytes, params string[] Args )
        {
            string Folder = NewFolder( );
            File.WriteAllBytes( Path.Combine( Folder, "song.vgm" ), Bytes );
            Run( Folder, Args.Append( "song.vgm" ).ToArray( ) );

            return ReadMidi( File.ReadAllBytes( Path.Combine( Folder, "song.mid" ) ) );
        }

        public static List<MidiEvent> ReadMidi( byte[] Midi )
        {
            // MThd is 14 bytes, so one MTrk must follow at 14, with its big-endian length at bytes
            // 18-21 and its events from 22.
            Assert.Equal( "MThd", Encoding.ASCII.GetString( Midi, 0, 4 ) );
            Assert.Equal( "MTrk", Encoding.ASCII.GetString( Midi, 14, 4 ) );

            int End = 22 + ( Midi[18] << 24 | Midi[19] << 16 | Midi[20] << 8 | Midi[21] );
            var Events = new List<MidiEvent>( );
            int Time = 0;
            int At = 22;

            while ( true )
            {
                int Delta = 0;

                do
                {
                    // Seven bits per byte, most significant first, while the top bit is set: 0x81
                    // 0x00 is 128.
                    Delta = Delta << 7 | Midi[At] & 0x7F;
                }
                while ( ( Midi[At++] & 0x80 ) != 0 );

                Time += Delta;
                // There is no running status, so every event must carry its own status byte.
                int Status = Midi[At++];

                if ( Status == 0xFF )
                {
                    // The end of the track must close it.
                    Assert.Equal( new byte[] { 0x2F, 0x00 }, Midi[At..( At + 2 )] );
                    Assert.Equal( End, At + 2 );

                    return Events;
                }

                // Program change has one data byte; every other status is read with two.
                bool OneByte = ( Status & 0xF0 ) == 0xC0;
                Events.Add( new MidiEvent( Time, Status & 0xF0, Status & 0x0F, Midi[At], OneByte ? 0 : Midi[At + 1] ) );
                At += OneByte ? 1 : 2;
            }
        }

        // Key presses and releases as "on 0 69" and "off 0 69": channel, then key.
        public static List<string> Keys( List<MidiEvent> Events, bool WithTimes = false )
        {
            return Events.Where( e => e.Kind == 0x90 || e.Kind == 0x80 )
                .Select( e => ( WithTimes ? e.Time + " " : "" ) + ( e.Kind == 0x90 ? "on " : "off " ) + e.Channel + " " + e.Data1 )
                .ToList( );
        }

        public static List<MidiEvent> Controllers( List<MidiEvent> Events, int Controller )
        {
            // Kind 0xB0 is a control change, and Data1 is the controller number, such as 0x0A pan
            // or 0x07 volume.
            return Events.Where( e => e.Kind == 0xB0 && e.Data1 == Controller ).ToList( );
        }
    }
}
