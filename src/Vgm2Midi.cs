/*
 * Converts a VGM chip-register log into a single-track, format 0 MIDI file. VgmFile reads the
 * whole file into memory, inflating it with GZipStream when the first four bytes are not the plain
 * VGM marker, then parses the header and the optional GD3 text tag and keeps the command bytes in
 * VgmData. Program takes options from defaults.txt and then from the command line, and loads one
 * VgmFile into the shared static ToConvert. It then alternates two steps: AdvanceThroughVgmFile
 * feeds register writes to the SN76489 and YM2413 classes until the next wait, and UpdateMidi
 * compares those chips' registers with the values it last emitted and appends only the changes as
 * MIDI events. Every event goes into the in-memory MidiData list with delta times counted in
 * samples, and the track chunk is written at the very end because its length has to come first.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.IO.Compression;

namespace Vgm2Midi
{
    /// <summary>
    /// Holds everything the constructor parses from one VGM file: header fields, GD3 text and the
    /// raw command bytes. All the work happens in the constructor, and any read or validation
    /// failure throws out of it, so a caller never receives a half-built object.
    /// </summary>
    public class VgmFile
    {
        /// <summary>
        /// Pairs the English and Japanese forms of one GD3 text field; both start empty, so a file
        /// without a GD3 tag still formats as blank text.
        /// </summary>
        public class MultilingualString
        {
            /// <summary>
            /// Returns only the English form, which is what Main's "Converting" line shows when it
            /// formats Game, Track and Author.
            /// </summary>
            public override string ToString( )
            {
                return English;
            }

            public string English = "";
            public string Japanese = "";

            public MultilingualString( ) { }

            public MultilingualString( string English, string Japanese )
            {
                this.English = English;
                this.Japanese = Japanese;
            }
        }

        /// <summary>
        /// Set to true as soon as a nonzero GD3 offset is seen, before the "Gd3 " marker is
        /// checked; if that check throws, the whole object is discarded anyway.
        /// </summary>
        public bool HasGd3Info = false;

		
        /// <summary>
        /// Read from header position 0x04 and counted from that field, so the end of the file lies
        /// at FileEndOffset + 4, which is how the VgmData length is worked out.
        /// </summary>
        private uint FileEndOffset;
        /// <summary>
        /// Decimal version such as 1.51, decoded from the BCD field at 0x08; the constructor
        /// compares it with 1.10 and 1.50 to decide which later header fields to read.
        /// </summary>
        public decimal VgmVersionNumber;
        /// <summary>
        /// A nonzero PsgSpeed or Ym2413Speed switches on the SN or YM half of UpdateMidi; PsgSpeed
        /// is also the clock that SN tone periods are divided into.
        /// </summary>
        public uint PsgSpeed;
        public uint Ym2413Speed;
        /// <summary>
        /// Read at 0x14 and counted from that position; zero means the file has no GD3 tag.
        /// </summary>
        private uint Gd3TagOffset;
        /// <summary>
        /// Read at 0x18; the Length property converts it to time at 44100 samples per second.
        /// </summary>
        public uint SampleCount;

        /// <summary>
        /// LoopOffset is read at 0x1C and counted from there; the loop code turns it into a VgmData
        /// index. A LoopSamples value of zero makes the end command stop the conversion instead of
        /// jumping back.
        /// </summary>
        public uint LoopOffset;
        public uint LoopSamples;
        private uint RecordingRate;

        /// <summary>
        /// Defaults kept for files older than 1.10; newer files overwrite them from 0x28 and 0x2A.
        /// UpdateMidi divides the noise channel's frequency by LfsrWidth.
        /// </summary>
        public ushort LfsrTappedBits = 9;
        public byte LfsrWidth = 16;
        /// <summary>
        /// Start of the command stream: 0x40 for versions before 1.50, otherwise read from 0x34 and
        /// counted from that field.
        /// </summary>
        public uint DataOffset = 0x40;

        /// <summary>
        /// Both follow the "Gd3 " marker; Gd3Size is the byte count of the string data and serves
        /// as the budget for the string-reading loop.
        /// </summary>
        private uint Gd3Version;
        private uint Gd3Size;

        /// <summary>
        /// Filled from the first eight GD3 strings, taken as English/Japanese pairs in the order
        /// track, game, system, author.
        /// </summary>
        public MultilingualString Track = new MultilingualString( );
        public MultilingualString Game = new MultilingualString( );
        public MultilingualString System = new MultilingualString( );
        public MultilingualString Author = new MultilingualString( );

        /// <summary>
        /// Single-language GD3 strings, taken from positions 8, 9 and 10 in the tag.
        /// </summary>
        public string DateReleased = "";
        public string Ripper = "";
        public string Notes = "";

        /// <summary>
        /// Command bytes from DataOffset to the end-of-file offset; Program walks them with
        /// VgmDataPointer and treats running off the end as the end of the conversion.
        /// </summary>
        public byte[] VgmData;

        /// <summary>
        /// Formats SampleCount as minutes:seconds, assuming 44100 samples per second.
        /// </summary>
        public string Length
        {
            get
            {
                // Multiplying by 10000000UL makes the product a ulong, so large sample counts do
                // not overflow before the division into ticks; for example, 2646000 samples give
                // 600,000,000 ticks, which is 60 s and prints as "1:00".
                TimeSpan SongLength = new TimeSpan( ( long )( SampleCount * 10000000UL ) / 44100 );

                return SongLength.Minutes + ":" + SongLength.Seconds.ToString( "D2" );
            }
        }

        /// <summary>
        /// Loads the whole file into a MemoryStream, raw or gunzipped, checks the marker, reads the
        /// fixed header in order, and then seeks to the version-dependent fields, the data block
        /// and the GD3 tag. Errors from a missing file, bad compressed data, a bad marker or a bad
        /// GD3 marker propagate to the caller, which Main reports as "Error loading VGM file".
        /// </summary>
        public VgmFile( string filename )
        {
            // First, make sure the file's okay.
            MemoryStream UnzippedVgm = new MemoryStream( );

            // The the bytes for a ungzipped file.

            byte[] UngzippedBytes = { 0x56, 0x67, 0x6D, 0x20 };

            // Open the file...
            // We'll see if it's zipped or not.
            using ( FileStream TestStream = new FileStream( filename, FileMode.Open ) )
            {
                // Get the first four bytes.

                byte[] bytes = new byte[4];
                // Peeks at the first four bytes and then rewinds, so whichever branch runs next
                // reads from byte 0. A file shorter than four bytes leaves the rest of the buffer
                // zero, fails the match and goes to the gzip branch.
                TestStream.Read( bytes, 0, 4 );

                // Seek to the beginning.

                TestStream.Seek( 0, SeekOrigin.Begin );

                // Any mismatch in the first four bytes means the file is treated as gzip; no other
                // format is considered.
                bool IsUngzipped = true;

                for ( int i = 0; i < 4; i++ )
                {
                    if ( bytes[i] != UngzippedBytes[i] )
                    {
                        IsUngzipped = false;
                        break;
                    }
                }

                if ( IsUngzipped )
                {
                    // Raw files are copied in a single Read of the full length; the int casts
                    // limit this path to files under 2 GB.
                    byte[] ungzipped = new byte[TestStream.Length];
                    TestStream.Read( ungzipped, 0, ( int )TestStream.Length );

                    UnzippedVgm.Write( ungzipped, 0, ( int )TestStream.Length );
                }
                else
                {
                    // leaveOpen is true, so disposing the GZipStream leaves TestStream to the
                    // outer using. Decompression runs in 2048-byte chunks until Read returns 0.
                    using ( GZipStream VgmStream = new GZipStream( TestStream, CompressionMode.Decompress, true ) )
                    {
                        byte[] GunzippedData = new byte[2048];
                        int NumOfBytes = VgmStream.Read( GunzippedData, 0, 2048 );

                        while ( NumOfBytes > 0 )
                        {

                            UnzippedVgm.Write( GunzippedData, 0, NumOfBytes );
                            NumOfBytes = VgmStream.Read( GunzippedData, 0, 2048 );
                        }
                    }
                }

            }
            // Reset the stream.

            UnzippedVgm.Seek( 0, SeekOrigin.Begin );

            // BinaryReader reads little-endian integers, which matches the VGM header layout.
            // Every read has to happen inside this block, because disposing the reader also closes
            // the MemoryStream.
            using ( BinaryReader VgmStream = new BinaryReader( UnzippedVgm ) )
            {

                // The the stream's contents.

                byte[] HeaderBytes = VgmStream.ReadBytes( 4 );

                // The marker is checked again after decompression, so a gzip stream whose content
                // is not VGM fails here.
                for ( int i = 0; i < 4; i++ )
                {
                    if ( HeaderBytes[i] != UngzippedBytes[i] )
                    {
                        throw new Exception( "File does not have a valid VGM header." );
                    }
                }

                // The header fields are read one after another from 0x04 to 0x24; that sequence
                // fixes which position each relative offset below is measured from.
                this.FileEndOffset = VgmStream.ReadUInt32( );

                UInt32 VersionBytes = VgmStream.ReadUInt32( );


                // Each nibble is one decimal digit. For example, the field 0x00000151 has low byte
                // 0x51, giving Minor = 1 + 5*10 = 51; the next byte 0x01 gives Major = 1, so the
                // version is 1.51.
                uint Minor = ( VersionBytes & 0x0F ) + ( ( VersionBytes & 0xF0 ) >> 4 ) * 10;
                VersionBytes >>= 8;
                uint Major = ( VersionBytes & 0x0F ) + ( ( VersionBytes & 0xF0 ) >> 4 ) * 10;

                // Decimal division keeps values like 1.10 exact, so the threshold comparisons
                // below cannot be thrown off by rounding.
                this.VgmVersionNumber = Major + ( decimal )Minor / 100;

                this.PsgSpeed = VgmStream.ReadUInt32( );
                this.Ym2413Speed = VgmStream.ReadUInt32( );

                this.Gd3TagOffset = VgmStream.ReadUInt32( );
                this.SampleCount = VgmStream.ReadUInt32( );

                this.LoopOffset = VgmStream.ReadUInt32( );
                this.LoopSamples = VgmStream.ReadUInt32( );

                this.RecordingRate = VgmStream.ReadUInt32( );

                // In version 1.10, the SN's noise feedback pattern and shift register width are stored.
                // Read these.
                if ( VgmVersionNumber >= 1.10M )
                {
                    // Absolute seeks mean these version-dependent reads do not depend on where the
                    // sequential header reads stopped.
                    VgmStream.BaseStream.Seek( 0x28, SeekOrigin.Begin );
                    LfsrTappedBits = VgmStream.ReadUInt16( );
                    LfsrWidth = VgmStream.ReadByte( );
                }

                // In version 1.50, there's an offset marker at 0x34 for the data stream.
                // Read this; if it's present, use it.
                if ( this.VgmVersionNumber >= 1.50M )
                {
                    VgmStream.BaseStream.Seek( 0x34, SeekOrigin.Begin );

                    // The stored value is counted from 0x34; for example, 0x0C gives DataOffset
                    // 0x40.
                    this.DataOffset = VgmStream.ReadUInt32( ) + 0x34;
                }

                // OK, we can now start retrieving the vgm data: That is, all of the
                // register writes, in their native VGM format.

                VgmStream.BaseStream.Seek( this.DataOffset, SeekOrigin.Begin );
                // The length is the end of the file minus the start of the data; for example,
                // FileEndOffset 0x0FFC with DataOffset 0x40 reads 0x1000 - 0x40 = 0xFC0 bytes.
                // ReadBytes returns a shorter array if the stream ends first.
                this.VgmData = VgmStream.ReadBytes( ( int )( FileEndOffset + 4 - DataOffset ) );


                // Check if we have GD3 info.
                if ( Gd3TagOffset != 0 )
                {
                    // We have some GD3 info.
                    // First, we need to check the GD3 tag, just to make sure it's there...

                    HasGd3Info = true;

                    // Adds 0x14 because the tag offset was stored relative to its own header
                    // position.
                    VgmStream.BaseStream.Seek( Gd3TagOffset + 0x14, SeekOrigin.Begin );

                    // ReadChars decodes with the reader's default UTF-8 encoding, which turns
                    // these four ASCII marker bytes into four chars, one per byte.
                    char[] GotBytes = VgmStream.ReadChars( 4 );
                    char[] GD3TAG = "Gd3 ".ToCharArray( );

                    for ( int i = 0; i < 4; i++ )
                    {
                        if ( GotBytes[i] != GD3TAG[i] )
                        {
                            throw new Exception( "Not a valid GD3 header!" );
                        }
                    }

                    // These two values follow the marker; Gd3Size becomes the byte budget for the
                    // string loop below.
                    this.Gd3Version = VgmStream.ReadUInt32( );
                    this.Gd3Size = VgmStream.ReadUInt32( );

                    // Now, read the bytes - each string has the same format: Unicode, terminated in an 0000. The first string is in English, the second is Japanese.

                    int TagBytesLeft = ( int )Gd3Size;
                    // Counts the strings read so far and picks the field each one is stored into.
                    int LoopCounter = 0;

                    // Every character, terminator included, costs 2 bytes of the budget, and the
                    // loop ends once the budget reaches zero or less. For example, "AB" followed
                    // by ten empty strings costs 6 + 10*2 = 26 bytes, so a Gd3Size of 26 stops
                    // after exactly eleven strings.
                    while ( TagBytesLeft > 0 )
                    {
                        string CurrentString = "";
                        Char CurrentChar;

                        while ( true )
                        {
                            // Characters are UTF-16 little-endian, low byte first, so 0x41 0x00
                            // becomes 'A'. Reading past the end of the stream throws, and that
                            // exception leaves the constructor.
                            CurrentChar = ( char )( VgmStream.ReadByte( ) + VgmStream.ReadByte( ) * 256 );
                            TagBytesLeft -= 2;

                            // The terminator is not added to the string, but its two bytes have
                            // already been taken from the budget.
                            if ( CurrentChar == 0 ) break;

                            CurrentString += CurrentChar;
                        }

                        // Now assign the strings.
                        switch ( LoopCounter )
                        {
                            case 0:
                                this.Track.English = CurrentString;
                                break;
                            case 1:
                                this.Track.Japanese = CurrentString;
                                break;

                            case 2:
                                this.Game.English = CurrentString;
                                break;
                            case 3:
                                this.Game.Japanese = CurrentString;
                                break;

                            case 4:
                                this.System.English = CurrentString;
                                break;
                            case 5:
                                this.System.Japanese = CurrentString;
                                break;

                            case 6:
                                this.Author.English = CurrentString;
                                break;
                            case 7:
                                this.Author.Japanese = CurrentString;
                                break;

                            case 8:
                                this.DateReleased = CurrentString;
                                break;

                            case 9:
                                this.Ripper = CurrentString;
                                break;

                            case 10:
                                this.Notes = CurrentString;
                                break;
                        }

                        LoopCounter++;
                    }
                }
            }
        }
    }

    /// <summary>
    /// All conversion state lives in static fields shared by AdvanceThroughVgmFile, UpdateMidi and
    /// the MIDI event helpers, so one process converts one file. Main must set ToConvert, create
    /// MidiData and reset the pointers before the first helper or advance call.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Channel-message status values with the channel nibble clear; the helpers OR a channel of
        /// 0 to 15 into it, so KeyPress on channel 9 becomes 0x99.
        /// </summary>
        public enum MidiMessage : byte
        {
            KeyRelease = 0x80,
            KeyPress = 0x90,
            KeyAfterTouch = 0xA0,
            ControlChange = 0xB0,
            PatchChange = 0xC0,
            ChannelAfterTouch = 0xD0,
            PitchWheelChange = 0xE0
        };

        /// <summary>
        /// The pending wait, in samples, that has not yet been added to SamplesPassed; the next
        /// AdvanceThroughVgmFile call adds it, so UpdateMidi always sees the time at the start of a
        /// wait.
        /// </summary>
        private static int VgmDelay = 0;
        /// <summary>
        /// Cleared at the end of the data, at an end command with no loop left, or when the fade
        /// finishes; both Main's loop and AdvanceThroughVgmFile stop on it.
        /// </summary>
        private static bool StillWorking = true;
        /// <summary>
        /// The song clock in samples; every MIDI delta time is a difference of this value.
        /// </summary>
        private static int SamplesPassed = 0;
        /// <summary>
        /// LastMidiWrite is the clock value of the last written event and drives the delta times;
        /// LastMidiUpdate is the clock value of the last UpdateMidi call and drives the fade step.
        /// </summary>
        private static int LastMidiWrite = 0;
        private static int LastMidiUpdate = 0;
        /// <summary>
        /// Index of the next unread byte in ToConvert.VgmData.
        /// </summary>
        private static int VgmDataPointer = 0;
        /// <summary>
        /// The number of jumps back to the loop point. The default 1 jumps once, so the looped
        /// section is heard twice before the next end command stops the conversion.
        /// </summary>
        private static int LoopCount = 1;

        /// <summary>
        /// FadeoutTime is the remaining fade in milliseconds and OriginalFadeoutTime is the full
        /// length used for the volume ratio. FadingOut starts the countdown once the last counted
        /// loop has begun.
        /// </summary>
        private static double FadeoutTime = 0;
        private static double OriginalFadeoutTime = 0;
        private static bool FadingOut = false;

        /// <summary>
        /// Indexes 0 to 3 are SN channels; indexes 4 to 9 hold YM channels 0 to 5 via i + 4.
        /// LastPitchWheel uses the same layout.
        /// </summary>
        private static int[] LastKeysPressed = new int[13];
        /// <summary>
        /// The SN attenuation last turned into MIDI; 15 is treated as silence, so the initial
        /// values mean that nothing is sounding.
        /// </summary>
        private static int[] LastLevelPlayed = { 0x0F, 0x0F, 0x0F, 0x0F }; // Previous level...
        /// <summary>
        /// The MIDI channel each SN channel's current note was pressed on, so the release reaches
        /// the same channel even when the noise channel moves between 3 and 9.
        /// </summary>
        private static int[] LastChannelNumber = { 0, 1, 2, 3 };
        private static int[] LastPitchWheel = { 0x2000, 0x2000, 0x2000, 0x2000, 0x2000, 0x2000, 0x2000, 0x2000,
                                                0x2000, 0x2000, 0x2000, 0x2000, 0x2000 };
        /// <summary>
        /// The last pan and volume controller values sent for each SN channel; events are written
        /// only when these change. The starting 127 for volume matches the volume reset Main sends
        /// on every channel.
        /// </summary>
        private static int[] LastPan = { 0x40, 0x40, 0x40, 0x40 };
        private static int[] LastVolume = { 127, 127, 127, 127 };

        /// <summary>
        /// Zero-based MIDI program numbers sent once at the start on MIDI channels 0 to 3; the
        /// options take them one-based and subtract one.
        /// </summary>
        private static int Instrument0 = 80;
        private static int Instrument1 = 80;
        private static int Instrument2 = 80;
        private static int Instrument3 = 80;

       

        /// <summary>
        /// The key state last seen for each YM channel, used to spot key-on and key-off edges;
        /// UpdateMidi uses the first six entries.
        /// </summary>
        private static bool[] WasKeyOn = { false, false, false, false, false, false, false, false, false};

        /// <summary>
        /// Drum keys played on MIDI channel 9 for noise modes 0, 1 and 2.
        /// </summary>
        private static int HighPercussion = 48; // Hi-Mid Tom
        private static int MidPercussion = 43;  // High Floor Tom
        private static int LowPercussion = 35;  // Acoustic Bass Drum

        // This allows different volumes for the individual channels.
        private static int[] Volumes = { 127, 127, 127, 127 };

        /// <summary>
        /// An offset added to each SN channel's pan value after the stereo mapping, with the result
        /// clamped to 0 to 127; the defaults move channels 1 and 2 to 64 + 32 = 96 and 64 - 32 =
        /// 32.
        /// </summary>
        private static int[] FakeStereo = { 0, 32, -32, 0 };

        /// <summary>
        /// Starting at -1 means the first key-on of each YM channel always sends a patch change.
        /// </summary>
        private static int[] LastInstrument = { -1, -1, -1, -1, -1, -1, -1, -1, -1 };

        /// <summary>
        /// Sixteen program numbers, indexed by the low four bits of a YM channel's instrument
        /// index.
        /// </summary>
        private static int[] InstrumentMap = {  4, 40, 24,  0,
        73, 71, 68, 56,
        19, 60, 81,  6,
        11, 38, 32, 27 };

        private static int[] LastOpllVolume = new int[9];

        // Some options.
        private static int A440Key = 69;

        /// <summary>
        /// Set in Main to 2^(A440Key/12) / 440, so that 12*log2(Hz × factor) gives the MIDI note
        /// directly; with A440Key 69, 440 Hz gives 12 × 5.75 = 69.
        /// </summary>
        private static decimal FreqScaleFactor = 1;

        /// <summary>
        /// Adds the previous wait to the clock and then runs commands until one sets a nonzero wait
        /// or the conversion stops. Returning at each wait lets Main call UpdateMidi once for every
        /// stretch of unchanged register state.
        /// </summary>
        public static void AdvanceThroughVgmFile( )
        {
            SamplesPassed += VgmDelay;
            VgmDelay = 0;

            // A zero-length wait, such as 0x61 0x00 0x00 or 0x80, leaves VgmDelay at 0, so the
            // loop keeps reading commands.
            while ( VgmDelay == 0 )
            {
                if ( !StillWorking )
                {
                    return;
                }

                // Read the next instruction in the file.

                byte Instruction = GetInstruction( );

                // Opcodes without a case, including the 0 that GetInstruction returns at the end
                // of the data, read no parameter bytes and are skipped.
                switch ( Instruction )
                {
                    // SN Stereo
                    case 0x4F:
                        // 0x4F and 0x50 each carry one data byte, which is handed to SN76489.
                        SN76489.WriteStereoByte( GetInstruction( ) );
                        break;
                    // PSG Data
                    case 0x50:
                        SN76489.WriteByte( GetInstruction( ) );
                        break;

                    // YM2413 Write
                    case 0x51:
                    case 0x52:
                    case 0x53:
                    case 0x54:

                        // 0x51 to 0x54 all consume a register byte and a value byte so parsing
                        // stays aligned, but only 0x51 is passed on to YM2413.
                        byte Reg = GetInstruction( );
                        byte Val = GetInstruction( );
                        
                        switch ( Instruction )
                        {
                            case 0x51:
                                YM2413.Write( Reg, Val );
                                break;
                        }
                        break;
                    // Wait X samples
                    case 0x61:
                        // A 16-bit little-endian sample count; 0x61 0x10 0x27 waits 0x2710 = 10000
                        // samples.
                        VgmDelay = GetInstruction( );
                        VgmDelay += GetInstruction( ) << 8;
                        break;

                    // Wait sixtieth...
                    case 0x62:
                        // 0x2E1 is 735 samples, which is 44100/60; 0x372 below is 882 samples,
                        // which is 44100/50.
                        VgmDelay = 0x2E1;
                        break;
                    // Wait fiftieth...
                    case 0x63:
                        VgmDelay = 0x372;
                        break;
                       
                    // Loop!
                    case 0x66:
                        // Reset the SN for the next loop...

                        SN76489.Reset( );

                        // If there's no loop setting...
                        if ( ToConvert.LoopSamples == 0 )
                        {
                            StillWorking = false;
                            break;
                        }

                        // With no counted loops left, the conversion stops unless a fade is still
                        // running with time remaining. During a fade the song keeps looping and
                        // LoopCount goes negative until UpdateMidi's countdown clears
                        // StillWorking.
                        if ( LoopCount < 1 )
                        {
                            if ( !FadingOut || ( FadeoutTime <= 0 ) )
                            {
                                StillWorking = false;
                                break;
                            }
                        }

                        LoopCount--;

                        // Rewinds to the start of the data and replays every command up to the
                        // loop point through recursive calls, so the chips receive all the earlier
                        // writes and hold the state they had at the loop point.
                        VgmDataPointer = 0;

                        // Move along in the file until we've passed the loop point.
                        int OldSamplesPassed = SamplesPassed;

                        // Converts the loop point to a VgmData index: LoopOffset is counted from
                        // 0x1C and VgmData starts at DataOffset. For example, LoopOffset 0x100
                        // with DataOffset 0x40 gives 0x100 + 0x1C - 0x40 = 0xDC.
                        while ( VgmDataPointer < ToConvert.LoopOffset + 0x1C - ToConvert.DataOffset )
                        {
                            AdvanceThroughVgmFile( );
                        }

                        // Restores the clock so the replayed intro adds no time. The wait left in
                        // VgmDelay by the last recursive call ends this outer loop and becomes the
                        // first wait after the loop point.
                        SamplesPassed = OldSamplesPassed;

                        // The fade starts only after the final counted jump; with FadeoutTime 0
                        // there is no fade, and the next end command stops the conversion.
                        if ( ( LoopCount == 0 ) && ( FadeoutTime != 0 ) )
                        {
                            FadingOut = true;
                        }

                        break;

                    // Wait until center...
                    case 0x70:
                    case 0x71:
                    case 0x72:
                    case 0x73:
                    case 0x74:
                    case 0x75:
                    case 0x76:
                    case 0x77:
                    case 0x78:
                    case 0x79:
                    case 0x7A:
                    case 0x7B:
                    case 0x7C:
                    case 0x7D:
                    case 0x7E:
                    case 0x7F:

                        // Waits the low nibble plus one: 0x70 waits 1 sample and 0x7F waits 16.
                        VgmDelay = ( Instruction & 0x0F ) + 1;
                        break;

                    // Wait center*x
                    case 0x80:
                    case 0x81:
                    case 0x82:
                    case 0x83:
                    case 0x84:
                    case 0x85:
                    case 0x86:
                    case 0x87:
                    case 0x88:
                    case 0x89:
                    case 0x8A:
                    case 0x8B:
                    case 0x8C:
                    case 0x8D:
                    case 0x8E:
                    case 0x8F:

                        // Waits the low nibble only, so 0x80 gives 0 and processing carries
                        // straight on, while 0x8F gives 15.
                        VgmDelay = ( Instruction & 0x0F );
                        break;

                    // Extended commands...
                    case 0xE0:
                        // Consumes four parameter bytes; each step shifts the earlier bytes right
                        // and puts the new one on top, so 01 02 03 04 builds 0x04030201.
                        UInt32 Command = 0;

                        for ( int i = 0; i < 4; i++ )
                        {
                            Command >>= 8;
                            Command |= ( ( UInt32 )GetInstruction( ) << 24 );
                        }

                        break;

                    // Commands with one parameters

                    case 0x30:
                    case 0x31:
                    case 0x32:
                    case 0x33:
                    case 0x34:
                    case 0x35:
                    case 0x36:
                    case 0x37:
                    case 0x38:
                    case 0x39:
                    case 0x3A:
                    case 0x3B:
                    case 0x3C:
                    case 0x3D:
                    case 0x3E:
                    case 0x3F:
                    case 0x40:
                    case 0x41:
                    case 0x42:
                    case 0x43:
                    case 0x44:
                    case 0x45:
                    case 0x46:
                    case 0x47:
                    case 0x48:
                    case 0x49:
                    case 0x4A:
                    case 0x4B:
                    case 0x4C:
                    case 0x4D:
                    case 0x4E:

                        // The skipped ranges read one, two, three or four parameter bytes, which
                        // keeps VgmDataPointer on command boundaries.
                        GetInstruction( );
                        break;
                    // Commands with two parameters

                    case 0x55:
                    case 0x56:
                    case 0x57:
                    case 0x58:
                    case 0x59:
                    case 0x5A:
                    case 0x5B:
                    case 0x5C:
                    case 0x5D:
                    case 0x5E:
                    case 0x5F:

                    case 0xA0:
                    case 0xA1:
                    case 0xA2:
                    case 0xA3:
                    case 0xA4:
                    case 0xA5:
                    case 0xA6:
                    case 0xA7:
                    case 0xA8:
                    case 0xA9:
                    case 0xAA:
                    case 0xAB:
                    case 0xAC:
                    case 0xAD:
                    case 0xAE:
                    case 0xAF:
                    case 0xB0:
                    case 0xB1:
                    case 0xB2:
                    case 0xB3:
                    case 0xB4:
                    case 0xB5:
                    case 0xB6:
                    case 0xB7:
                    case 0xB8:
                    case 0xB9:
                    case 0xBA:
                    case 0xBB:
                    case 0xBC:
                    case 0xBD:
                    case 0xBE:
                    case 0xBF:

                        GetInstruction( );
                        GetInstruction( );
                        break;

                    // Commands with three parameters
                    case 0xC0:
                    case 0xC1:
                    case 0xC2:
                    case 0xC3:
                    case 0xC4:
                    case 0xC5:
                    case 0xC6:
                    case 0xC7:
                    case 0xC8:
                    case 0xC9:
                    case 0xCA:
                    case 0xCB:
                    case 0xCC:
                    case 0xCD:
                    case 0xCE:
                    case 0xCF:
                    case 0xD0:
                    case 0xD1:
                    case 0xD2:
                    case 0xD3:
                    case 0xD4:
                    case 0xD5:
                    case 0xD6:
                    case 0xD7:
                    case 0xD8:
                    case 0xD9:
                    case 0xDA:
                    case 0xDB:
                    case 0xDC:
                    case 0xDD:
                    case 0xDE:
                    case 0xDF:

                        GetInstruction( );
                        GetInstruction( );
                        GetInstruction( );
                        break;

                    // Commands with four parameters
                    case 0xE1:
                    case 0xE2:
                    case 0xE3:
                    case 0xE4:
                    case 0xE5:
                    case 0xE6:
                    case 0xE7:
                    case 0xE8:
                    case 0xE9:
                    case 0xEA:
                    case 0xEB:
                    case 0xEC:
                    case 0xED:
                    case 0xEE:
                    case 0xEF:
                    case 0xF0:
                    case 0xF1:
                    case 0xF2:
                    case 0xF3:
                    case 0xF4:
                    case 0xF5:
                    case 0xF6:
                    case 0xF7:
                    case 0xF8:
                    case 0xF9:
                    case 0xFA:
                    case 0xFB:
                    case 0xFC:
                    case 0xFD:
                    case 0xFE:
                    case 0xFF:

                        GetInstruction( );
                        GetInstruction( );
                        GetInstruction( );
                        GetInstruction( );
                        break;

                }

            }
        }

        // Fetch a single byte from the file, and increment the data pointer.
        private static byte GetInstruction( )
        {
            // Check we're not reaching the end of the file.

            if ( VgmDataPointer >= ToConvert.VgmData.Length )
            {
                // Once past the end, the stop flag is set and 0 is returned; 0 matches no opcode,
                // so the command loop returns at its StillWorking check, and any parameter reads
                // in progress just get zeros.
                StillWorking = false;
                // Anything could be returned really - we're not going to use this value
                return 0;
            }

            // The post-increment moves the pointer past the byte that was just returned.
            return ToConvert.VgmData[VgmDataPointer++];
        }

        // MIDI stuff

        // For writing Key Presses and releases - when we're writing these, we need to store the last channel the key was
        // pressed on, so we can write the key release on the same channel.

        private static void KeyPress( int Channel, int Key, int Velocity )
        {
            // Every event helper writes the delta time first, then the status byte and data bytes.
            // The masks keep data bytes below 0x80 as MIDI requires; the channel is not masked, so
            // callers must pass 0 to 15.
            WriteTime( );

            MidiData.Add( ( byte )( ( byte )MidiMessage.KeyPress | Channel ) );
            MidiData.Add( ( byte )( Key & 127 ) );
            MidiData.Add( ( byte )( Velocity & 127 ) );
        }

        private static void KeyRelease( int Channel, int Key )
        {
            WriteTime( );

            MidiData.Add( ( byte )( ( byte )MidiMessage.KeyRelease | Channel ) );
            MidiData.Add( ( byte )( Key & 127 ) );
            // The release velocity is fixed at 0x40.
            MidiData.Add( 0x40 );
        }

        private static void PitchWheelChange( int Channel, int NewValue )
        {
            WriteTime( );

            // The 14-bit value is split into two 7-bit bytes, LSB first; for example, 0x2040 sends
            // 0x40 then 0x40.
            MidiData.Add( ( byte )( ( byte )MidiMessage.PitchWheelChange | Channel ) );
            MidiData.Add( ( byte )( NewValue & 127 ) ); // LSB
            MidiData.Add( ( byte )( ( NewValue >> 7 ) & 127 ) ); // MSB
        }

        private static void PatchChange( int Channel, int Patch )
        {
            WriteTime( );

            MidiData.Add( ( byte )( ( byte )MidiMessage.PatchChange | Channel ) );
            MidiData.Add( ( byte )( Patch & 127 ) );
        }

        /// <summary>
        /// Sends polyphonic key pressure, which UpdateMidi uses when a held note gets slightly
        /// louder instead of striking it again.
        /// </summary>
        public static void Retouch( int Channel, int Key, int Velocity )
        {
            WriteTime( );
            MidiData.Add( ( byte )( ( byte )MidiMessage.KeyAfterTouch | Channel ) );
            MidiData.Add( ( byte )( Key & 127 ) );
            MidiData.Add( ( byte )( Velocity & 127 ) );
        }

        /// <summary>
        /// Controller 0x0A is pan and 0x07 below is channel volume; the values are not masked, so
        /// callers clamp them to 0 to 127 first.
        /// </summary>
        public static void Pan( int Channel, int Pan )
        {
            WriteTime( );
            MidiData.Add( ( byte )( ( byte )MidiMessage.ControlChange | Channel ) );
            MidiData.Add( 0x0A );
            MidiData.Add( ( byte )Pan );
        }

        public static void SetVolume( int Channel, int Volume )
        {
            WriteTime( );
            MidiData.Add( ( byte )( ( byte )MidiMessage.ControlChange | Channel ) );
            MidiData.Add( 0x07 );
            MidiData.Add( ( byte )Volume );
        }

        private static void WriteTime( )
        {
            // The delta is the number of samples since the previous event, and several events at
            // the same moment get 0; one MIDI tick therefore stands for one sample.
            WriteVariableLengthValue( ( uint )( SamplesPassed - LastMidiWrite ) );
            LastMidiWrite = SamplesPassed;
        }

        /// <summary>
        /// Builds a MIDI variable-length number. For example, 200 (0xC8) starts v at 0x48; the next
        /// group is 1, so v becomes 0x4881, which is written as 0x81 then 0x48. Because v holds
        /// four bytes, only values up to 28 bits fit.
        /// </summary>
        private static void WriteVariableLengthValue( uint value )
        {
            // MIDI likes variable length value
            uint v = value & 0x7F;

            while ( ( value >>= 7 ) != 0 )
            {
                v <<= 8;
                v |= ( ( value & 0x7F ) | 0x80 );
            }

            while ( true )
            {
                MidiData.Add( ( byte )( v & 0xFF ) );

                // The byte without the 0x80 flag is the original lowest group, and it is always
                // the last one written.
                if ( ( v & 0x80 ) == 0 )
                {
                    break;
                }
                else
                {
                    v >>= 8;
                }

            }
        }


        /// <summary>
        /// The file being converted, shared by every step of the conversion.
        /// </summary>
        private static VgmFile ToConvert = null;

        private static BinaryWriter OutMidiFile = null;

        /// <summary>
        /// Holds the whole track body until the end, when its length can be written ahead of it.
        /// </summary>
        private static List<byte> MidiData;

        /// <summary>
        /// Turns the current chip state into MIDI by comparing it with the Last* arrays, so
        /// repeated calls with unchanged registers write nothing except fade volume steps. SN
        /// channels 0 to 3 go to MIDI channels 0 to 3, with noise percussion on 9; YM channels 0 to
        /// 5 go to MIDI 4 to 8 and 10.
        /// </summary>
        private static void UpdateMidi( )
        {
            // Convert the registers of the SN and YM into MIDI instructions that mimic them.

            // Firstly, the SN...
            if ( FadingOut )
            {
                // Converts the elapsed samples to milliseconds; 4410 samples take 100 ms off the
                // fade.
                FadeoutTime -= ( SamplesPassed - LastMidiUpdate ) / 44.1d;

                if ( FadeoutTime < 0 )
                {
                    FadeoutTime = 0;
                    StillWorking = false;
                }
            }

            // The update time is recorded even when no fade is running, so the first fade step
            // counts only the time since the previous update.
            LastMidiUpdate = SamplesPassed;

            if ( ToConvert.PsgSpeed != 0 )
            {
                // A channel volume option of 0 mutes that SN channel completely: no note, pan or
                // volume events are sent for it.
                for ( int i = 0; i < 4; i++ )
                {
                    // So, update this channel.
                    if ( Volumes[i] != 0 )
                    {
                        // Make sure we're playing something.
                        if ( SN76489.ToneReg[i == 3 ? 2 : i] != 0 )
                        {
                            // Calculate the frequency.

                            decimal frequency = ( ( ToConvert.PsgSpeed * FreqScaleFactor ) / ( 32M * SN76489.ToneReg[i == 3 ? 2 : i] ) );

                            // Noise fudging to I/can only assume/ produce white noise and a variation
                            if ( i == 3 )
                            {
                                // The noise channel takes its pitch from tone register 2 divided
                                // by LfsrWidth; the default 16 puts it 12*log2(16) = 48 semitones
                                // below that tone.
                                frequency /= ToConvert.LfsrWidth;
                            }

                            // Works out to A440Key + 12*log2(Hz/440). For example, PsgSpeed
                            // 3579545 with ToneReg 254 gives 3579545/8128, about 440.4 Hz, which
                            // is note 69.016 when A440Key is 69.
                            decimal note = 12 * ( decimal )Math.Log( ( double )frequency, 2.0 );

                            // Calculate the note and the pitch wheel changes needed.
                            int midi_note = 0;
                            // The pitch wheel starts at its 0x2000 centre, which drum notes keep.
                            int pitchwheel = 0x2000;

                            // The MIDI channel equals the SN channel index, except for percussive
                            // noise, which moves to 9.
                            int channelNum = i;

                            // Percussion?


                            if ( i == 3 && ( SN76489.ToneReg[3] & 0x03 ) != 0x03 )
                            {


                                // The low two bits of the noise register pick the drum: 0 high, 1
                                // mid, 2 low. The value 3 takes the else branch and plays the
                                // noise as a pitched note on channel 3.
                                switch ( SN76489.ToneReg[3] & 0x03 )
                                {
                                    case 0x00:
                                        midi_note = Program.HighPercussion;
                                        break;
                                    case 0x01:
                                        midi_note = Program.MidPercussion;
                                        break;
                                    case 0x02:
                                        midi_note = Program.LowPercussion;
                                        break;
                                }

                                // Play on the rhythm channel.
                                channelNum = 9;
                            }
                            else
                            {
                                // Normal tones.

                                midi_note = Math.Max( Math.Min( 127, ( int )Math.Round( note, 0 ) ), 0 );
                                // Rounding to the nearest note leaves a remainder of about ±0.5
                                // semitone inside the 0 to 127 range; it is turned into bend at
                                // 4096 units per semitone.
                                decimal difference = note - midi_note;
                                // Continuing the 440.4 Hz example: 0.016 × 4096 truncates to about
                                // 64, so the wheel goes to 0x2000 + 64.
                                pitchwheel = 0x2000 + ( int )( difference * 4096 );
                            }

                            // Ok, can we work out the volume?
                            // Only use 0-127 here...

                            int volume;

                            // The level is an attenuation, 0 loudest and 15 silent; the velocity
                            // is (15 - level) × 8, so 0 gives 120 and 14 gives 8.
                            volume = Math.Min( 127, ( 15 - SN76489.Levels[i] ) * 8 );

                            // Ok - let's spit all this out in MIDI language.

                            // First, work out if we need to assign a new key...

                            if ( SN76489.Levels[i] == 15 )
                            {
                                // Level 15 releases the held note once, on the channel it was
                                // pressed on; later silent updates send nothing.
                                if ( LastLevelPlayed[i] != 15 )
                                {
                                    KeyRelease( LastChannelNumber[i], LastKeysPressed[i] );
                                }

                                LastLevelPlayed[i] = SN76489.Levels[i];
                            }
                            else
                            {
                                // A new event is needed only when the level gets louder or the
                                // note changes; a quieter level on the same note changes only the
                                // bend.
                                if ( ( SN76489.Levels[i] < LastLevelPlayed[i] ) || ( LastKeysPressed[i] != midi_note ) )
                                {
                                    // A small increase of fewer than 4 steps on the same note
                                    // becomes aftertouch rather than a new strike; level 6 to 4
                                    // retouches, while 6 to 1 presses again.
                                    if ( ( SN76489.Levels[i] < LastLevelPlayed[i] ) && ( LastKeysPressed[i] == midi_note ) && ( LastLevelPlayed[i] - SN76489.Levels[i] < 4 ) )
                                    {
                                        Retouch( channelNum, midi_note, volume );

                                    }
                                    else
                                    {
                                        // If this is a new key then release the old key...
                                        if ( LastLevelPlayed[i] != 15 )
                                        {
                                            // The old note is released only if something is
                                            // actually sounding, that is, if the last level was
                                            // not 15.
                                            KeyRelease( LastChannelNumber[i], LastKeysPressed[i] );
                                        }
                                        KeyPress( channelNum, midi_note, volume );
                                    }

                                    LastKeysPressed[i] = midi_note;
                                    LastLevelPlayed[i] = SN76489.Levels[i];

                                    // The bend is sent after the note-on at the same delta time,
                                    // and only when it differs from the last value sent for this
                                    // channel.
                                    if ( pitchwheel != LastPitchWheel[i] )
                                    {
                                        PitchWheelChange( channelNum, pitchwheel );
                                        LastPitchWheel[i] = pitchwheel;
                                    }
                                }
                                else
                                {
                                    if ( pitchwheel != LastPitchWheel[i] )
                                    {
                                        PitchWheelChange( channelNum, pitchwheel );
                                        LastPitchWheel[i] = pitchwheel;
                                    }


                                }

                            }

                            // Stored on every path so the next update compares against this call's
                            // state, silent ones included.
                            LastLevelPlayed[i] = SN76489.Levels[i];
                            LastChannelNumber[i] = channelNum;

                            // See if we need to change pan...

                            int pan = SN76489.Stereo[i, 0] << 1 | SN76489.Stereo[i, 1];

                            // Left becomes the pan controller and Right is reused as the channel
                            // volume. Both stereo bits set gives centre 64 at full volume, pan
                            // value 0 gives volume 0, and a single bit pans hard to 0 or 127.
                            int Left = 64;
                            int Right = 127;

                            switch ( pan )
                            {
                                case 0:
                                    Right = 0;
                                    break;
                                case 1:
                                    Left = 0;
                                    break;
                                case 2:
                                    Left = 127;
                                    break;
                                case 3:
                                    break;
                            }

                            // The offset is applied before clamping; for channel 2, centred gives
                            // 64 - 32 = 32 and hard 127 gives 95.
                            Left += FakeStereo[i];

                            Left = Math.Max( Math.Min( Left, 127 ), 0 );

                            // Now act...
                            if ( LastPan[i] != Left )
                            {
                                Pan( i, Left );

                                // The noise channel's pan and volume are copied to MIDI channel 9
                                // so its drum notes follow the same settings.
                                if ( i == 3 ) Pan( 9, Left );

                                LastPan[i] = Left;
                            }


                            // While fading, the volume is scaled by the remaining fraction; with
                            // half the fade left, 127 becomes 63.
                            if ( FadeoutTime != OriginalFadeoutTime )
                            {
                                Right = ( int )( Right * FadeoutTime / OriginalFadeoutTime );
                            }

                            // Scales by the per-channel volume option, then rounds and clamps; for
                            // example, a Volumes value of 100 with Right at 127 gives 100.
                            Right = ( int )( Math.Max( 0, Math.Min( 127, Math.Round( ( ( double )Volumes[i] * Right ) / 127, 0 ) ) ) );


                            // Do we need to change volume?
                            if ( LastVolume[i] != Right )
                            {
                                SetVolume( i, Right );

                                if ( i == 3 ) SetVolume( 9, Right );

                                LastVolume[i] = Right;
                            }
                        }
                    }
                }
            }

            // Now, to deal with the YM2413...

            if ( ToConvert.Ym2413Speed != 0 )
            {
                // YM channels are numbered from MIDI channel 4 upward, after the four SN channels.
                int channel = 4;


                for ( int i = 0; i < 6; i++ )
                {
                    // Convert the YM2413 stuff to MIDI...

                    YM2413.OpllChannel ymChan = YM2413.OpllChannels[i];

                    // The code treats PhaseIncrement[1] × 44100, after the FreqScaleFactor
                    // scaling, as the note frequency and derives the note the same way as for the
                    // SN.
                    decimal baseFreq = ( decimal )ymChan.PhaseIncrement[1];

                    // Ok, multiply this to give us a frequency in Hz

                    baseFreq *= FreqScaleFactor;

                    baseFreq *= 44100M;

                    int midi_note = 0;
                    int pitchwheel = 0x2000;
                    // The volume is the channel Volume × 32 capped at 127, so 0 gives 0, 3 gives
                    // 96 and 4 or more gives 127.
                    int volume = ymChan.Volume * 32;

                    volume = Math.Min( 127, volume );

                    // At zero frequency no events are sent and WasKeyOn stays unchanged, so any
                    // key edge is handled once the frequency becomes nonzero.
                    if ( baseFreq != 0 )
                    {
                        decimal note = 12 * ( decimal )Math.Log( ( double )baseFreq, 2.0 );
                        // Unlike the SN path this note is not clamped here; KeyPress masks it with
                        // 127.
                        midi_note = ( int )Math.Round( note, 0 );
                        decimal difference = note - midi_note;

                        pitchwheel = 0x2000 + ( int )( difference * 4096 );

                        // A rising key edge sends the patch if the instrument changed, then the
                        // note and the bend. Held notes get no further bend or volume updates
                        // until the next key-on.
                        if ( ( !WasKeyOn[i] ) && ( ymChan.KeyOn ) )
                        {
                            // Separate patch change...
                            if ( LastInstrument[i] != ymChan.InstrumentIndex )
                            {
                                LastInstrument[i] = ymChan.InstrumentIndex;
                                PatchChange( channel, Program.InstrumentMap[ymChan.InstrumentIndex & 0x0F] );
                            }
                            // Velocity?
                            KeyPress( channel, midi_note, volume );

                            // The bend follows the key press at the same delta time and is skipped
                            // when it matches the last value for this channel.
                            if ( LastPitchWheel[i + 4] != pitchwheel )
                            {
                                PitchWheelChange( channel, pitchwheel );
                                LastPitchWheel[i + 4] = pitchwheel;
                            }

                            // Stores the note played at key-on so the release matches it even if
                            // the pitch changes while the key is held.
                            LastKeysPressed[i + 4] = midi_note;
                            WasKeyOn[i] = true;
                        }
                        else if ( ( WasKeyOn[i] ) && ( !ymChan.KeyOn ) )
                        {
                            // Release the old note.
                            KeyRelease( channel, LastKeysPressed[i + 4] );
                            // A falling key edge releases the stored note and re-arms the key-on
                            // check.
                            WasKeyOn[i] = false;
                        }
                    }

                    // Channel 9 is to be skipped.
                    channel++;

                    // MIDI channel 9 is skipped because it carries percussion, so YM channel 4
                    // goes to 8 and channel 5 goes to 10.
                    if ( channel == 9 )
                    {
                        channel = 10;
                    }
                }

            }


        }

        /// <summary>
        /// Runs in a fixed order: defaults file, command-line overrides, FreqScaleFactor, load the
        /// VGM, open the output, write the header and initial events, convert, then finish the
        /// track. Most failures print a message and return, but a conversion failure still lets the
        /// file be finished.
        /// </summary>
        static void Main( string[] args )
        {
            Console.WriteLine( "Vgm2Midi - Alex Sample 2006" );
            Console.WriteLine( "-------------------------" );

            // One try block covers the whole defaults parse, so the first bad line, such as a
            // non-numeric value, stops the remaining lines but keeps the values already applied,
            // and the program carries on to the command line.
            try
            {
                // Next, try to load the defaults file, if present.

                if ( File.Exists( "defaults.txt" ) )
                {
                    string[] FileStrings;

                    using ( TextReader Reader = new StreamReader( "defaults.txt" ) )
                    {
                        // Lines are split on '\n' only; the Trim below removes a trailing '\r'
                        // from CRLF files.
                        FileStrings = Reader.ReadToEnd( ).Split( '\n' );
                    }

                    foreach ( String DefaultsInstruction in FileStrings )
                    {
                        // Get rid of any comments.

                        String[] TempSplit = DefaultsInstruction.Split( ';' );

                        // Text after ';' is a comment, and lowercasing makes the setting names
                        // case-insensitive.
                        string InstructionToParse = TempSplit[0].Trim( ).ToLower( );

                        if ( InstructionToParse != "" )
                        {
                           String[] TextValues = InstructionToParse.Split('=');

                           // Lines without exactly one '=' are ignored without any message.
                           if ( TextValues.Length == 2 )
                           {
                               // Get the two parameters..
                               String Variable = TextValues[0].Trim( );
                               // Convert.ToInt32 throws on non-numeric text, which ends the parse
                               // through the outer catch.
                               int Value = ( Convert.ToInt32( TextValues[1].Trim( ) ) );

                               switch ( Variable )
                               {
                                   case "instrument0":
                                       // Instruments are given one-based; 81 becomes 80, and 0
                                       // becomes -1 & 127 = 127.
                                       Instrument0 = ( Value - 1 ) & 127;
                                       break;
                                   case "instrument1":
                                       Instrument1 = ( Value - 1 ) & 127;
                                       break;
                                   case "instrument2":
                                       Instrument2 = ( Value - 1 ) & 127;
                                       break;
                                   case "instrument3":
                                       Instrument3 = ( Value - 1 ) & 127;
                                       break;
                                   case "percussion0":
                                       // Percussion keys and the a440 value are masked to 0 to
                                       // 127, while stereo, loop, fadeout and volume values are
                                       // stored exactly as given.
                                       HighPercussion = Value & 127;
                                       break;
                                   case "percussion1":
                                       MidPercussion = Value & 127;
                                       break;
                                   case "percussion2":
                                       LowPercussion = Value & 127;
                                       break;
                                   case "a440":
                                       A440Key = Value & 127;
                                       break;
                                   case "stereo0":
                                       FakeStereo[0] = Value;
                                       break;
                                   case "stereo1":
                                       FakeStereo[1] = Value;
                                       break;
                                   case "stereo2":
                                       FakeStereo[2] = Value;
                                       break;
                                   case "stereo3":
                                       FakeStereo[3] = Value;
                                       break;
                                   case "loop":
                                       LoopCount = Value;
                                       break;
                                   case "fadeout":
                                       // The fadeout is in milliseconds, matching UpdateMidi's
                                       // 44.1 samples per millisecond.
                                       FadeoutTime = Value;
                                       break;
                                   case "volume0":
                                       Volumes[0] = Value;
                                       break;
                                   case "volume1":
                                       Volumes[1] = Value;
                                       break;
                                   case "volume2":
                                       Volumes[2] = Value;
                                       break;
                                   case "volume3":
                                       Volumes[3] = Value;
                                       break;

                                   default:
                                       Console.WriteLine( "Variable " + Variable + " not understood." );
                                       break;
                               }
                           }
                        }
                    }
                    Console.WriteLine( "Defaults loaded." );
                }
            }
            catch ( Exception e )
            {
                Console.WriteLine( "Error in defaults.txt: " + e.Message );
            }


            // With no arguments the program stops before loading anything, although defaults.txt
            // has already been read.
            if ( args.Length == 0 )
            {
                Console.WriteLine( "Please see readme.htm for instructions!" );
                return;
            }

            // Go through the arguments and work out what they are...

            Queue<string> ArgumentQueue = new Queue<string>( );

            foreach ( String Argument in args )
            {
                ArgumentQueue.Enqueue( Argument );
            }

            string FilenameOfVgm = "";

            try
            {
                // Each switch checks that enough values follow before taking them off the queue;
                // any other argument is the file name, and the last one given wins. Conversion
                // errors from bad numbers are caught below.
                while ( ArgumentQueue.Count > 0 )
                {
                    string CurrentArgument = ArgumentQueue.Dequeue( );

                    switch ( CurrentArgument.ToLower( ) )
                    {
                        case "-i":

                            if ( ArgumentQueue.Count < 4 )
                            {
                                Console.WriteLine( "-i switch requires four following arguments!" );
                                return;
                            }

                            // Same one-based conversion and 7-bit mask as the defaults file.
                            Instrument0 = Convert.ToInt32( ArgumentQueue.Dequeue( ) ) - 1;
                            Instrument1 = Convert.ToInt32( ArgumentQueue.Dequeue( ) ) - 1;
                            Instrument2 = Convert.ToInt32( ArgumentQueue.Dequeue( ) ) - 1;
                            Instrument3 = Convert.ToInt32( ArgumentQueue.Dequeue( ) ) - 1;


                            Instrument0 &= 127;
                            Instrument1 &= 127;
                            Instrument2 &= 127;
                            Instrument3 &= 127;

                            break;

                        case "-p":

                            if ( ArgumentQueue.Count < 3 )
                            {
                                Console.WriteLine( "-p switch requires 3 following arguments!" );
                                return;
                            }

                            HighPercussion = Convert.ToInt32( ArgumentQueue.Dequeue( ) );
                            MidPercussion = Convert.ToInt32( ArgumentQueue.Dequeue( ) );
                            LowPercussion = Convert.ToInt32( ArgumentQueue.Dequeue( ) );

                            HighPercussion &= 127;
                            MidPercussion &= 127;
                            LowPercussion &= 127;

                            break;

                        case "-a":

                            if ( ArgumentQueue.Count < 1 )
                            {
                                Console.WriteLine( "-a switch requires a following argument!" );
                                return;
                            }

                            // Sets the MIDI note that 440 Hz maps to; the default is 69.
                            A440Key = Convert.ToInt32( ArgumentQueue.Dequeue( ) );

                            A440Key &= 127;

                            break;

                        // Stereo widths.
                        case "-s":

                            if ( ArgumentQueue.Count < 4 )
                            {
                                Console.WriteLine( "-s switch requires four following arguments!" );
                                return;
                            }

                            for ( int i = 0; i < 4; i++ )
                            {
                                FakeStereo[i] = Convert.ToInt32( ArgumentQueue.Dequeue( ) );
                            }

                            break;

                        // Volume.
                        case "-v":
                            if ( ArgumentQueue.Count < 4 )
                            {
                                Console.WriteLine( "-v switch requires four following arguments!" );
                                return;
                            }

                            for ( int i = 0; i < 4; i++ )
                            {
                                Volumes[i] = Convert.ToInt32( ArgumentQueue.Dequeue( ) );
                            }

                            break;
                        // Loop
                        case "-l":
                            if ( ArgumentQueue.Count < 1 )
                            {
                                Console.WriteLine( "-l switch requires a following argument!" );
                                return;
                            }

                            // Same meaning as the loop setting: the number of jumps back to the
                            // loop point.
                            LoopCount = Convert.ToInt32( ArgumentQueue.Dequeue( ) );
                            break;

                        // Fadeout
                        case "-f":
                            if ( ArgumentQueue.Count < 1 )
                            {
                                Console.WriteLine( "-f switch requires a following argument!" );
                                return;
                            }

                            // The fade length in milliseconds.
                            FadeoutTime = Convert.ToInt32( ArgumentQueue.Dequeue( ) );
                            break;
                        default:

                            // Surrounding double quotes are removed from the file name.
                            FilenameOfVgm = CurrentArgument.Trim( '"' );


                            break;

                    }
                }
            }
            catch ( Exception Ex )
            {
                Console.WriteLine( "Command-line error: " + Ex.Message );
                return;
            }

            if ( FilenameOfVgm == "" )
            {
                Console.WriteLine( "No filename specified!" );
                return;
            }

            // Computed after every option is known; A440Key 69 gives 2^5.75/440, about 0.1223, and
            // a lower A440Key shifts all notes down by the same number of semitones.
            FreqScaleFactor = ( decimal )Math.Pow( 2, ( double )( A440Key / 12M ) ) / 440M;


            // Taking the snapshot here makes the fade ratio start at 1 and lets UpdateMidi tell
            // whether a fade has begun.
            OriginalFadeoutTime = FadeoutTime;

            // Try and load the VGM file...
            try
            {
                // Every exception from the constructor is reported here as a load error.
                ToConvert = new VgmFile( FilenameOfVgm );
            }
            catch ( Exception Ex )
            {
                Console.WriteLine( "Error loading VGM file: " + Ex.Message );
                return;
            }

            // MultilingualString.ToString supplies the English text for each placeholder.
            Console.WriteLine( "Converting: {0} - {1} [{2}]", ToConvert.Game, ToConvert.Track, ToConvert.Author );


            // The output goes to the current directory with the input's base name and a .mid
            // extension.
            string OutputFilename = Path.GetFileNameWithoutExtension( FilenameOfVgm ) + ".mid";


            try
            {
                // The old file is deleted first, so none of its bytes can remain past the new end
                // when the file is reopened with OpenOrCreate.
                if ( File.Exists( OutputFilename ) ) File.Delete( OutputFilename );
                OutMidiFile = new BinaryWriter( new FileStream( OutputFilename, FileMode.OpenOrCreate ) );

            }
            catch ( Exception Ex )
            {
                Console.WriteLine( "Could not write output file: " + Ex.Message );
                return;
            }

            // Shared state is reset before any event helper runs; MidiData must exist before the
            // first PatchChange below.
            VgmDataPointer = 0;
            SamplesPassed = 0;
            StillWorking = true;

            MidiData = new List<byte>( );

            // The clock is handed to YM2413 before its Reset and before any command is processed.
            YM2413.OpllClock = ToConvert.Ym2413Speed;

            // BinaryWriter writes chars as UTF-8, so these four ASCII letters take four bytes. The
            // header's big-endian numbers are written as explicit byte arrays because BinaryWriter
            // writes integers little-endian.
            OutMidiFile.Write( "MThd".ToCharArray( ) );                   // Write the MIDI header
            OutMidiFile.Write( new byte[] { 0, 0, 0, 6 } );               // Header chunk size = 6
            OutMidiFile.Write( new byte[] { 0, 0 } );                     // MIDI format 0.
            OutMidiFile.Write( new byte[] { 0, 1 } );                     // One track.

            // We need a song speed and PPQN set that can cleanly divide into...
            OutMidiFile.Write( new byte[] { 0x56, 0x22 } );

            // Set some patches

            PatchChange( 0, Instrument0 );
            PatchChange( 1, Instrument1 );
            PatchChange( 2, Instrument2 );
            PatchChange( 3, Instrument3 );

            // Reset the volumes on all the channels.

            for ( int i = 0; i < 16; i++ )
            {
                // All sixteen channels start at full volume at delta time 0, which matches the
                // initial LastVolume values.
                SetVolume( i, 127 );
            }

            try
            {
                // Both chips are reset before the first command is processed.
                SN76489.Reset( );
                YM2413.Reset( );

                // Each pass runs to the next wait and then emits MIDI for the state that holds
                // during that wait.
                while ( StillWorking )
                {
                    // Advance along.
                    // Update the SN and YM2413.
                    AdvanceThroughVgmFile( );
                    // Do a quick conversion...
                    UpdateMidi( );
                }
            }
            catch ( Exception E )
            {
                // After a failure the track collected so far is still finished and written.
                Console.WriteLine( "Conversion failed: " + E.Message );
            }




            // Finish off the MIDI file.

            WriteTime( );
            // The end-of-track meta event follows the final delta time.
            MidiData.Add( 0xFF );
            MidiData.Add( 0x2F );
            MidiData.Add( 0x00 );

            OutMidiFile.Write( "MTrk".ToCharArray( ) );
            // The length is written big-endian by shifting the top byte out four times; 0x00012345
            // gives 00 01 23 45.
            UInt32 DataLength = ( UInt32 )MidiData.Count;

            for ( int i = 0; i < 4; i++ )
            {
                OutMidiFile.Write( ( byte )( DataLength >> 24 ) );
                DataLength <<= 8;
            }


            // The whole buffered track body follows its length.
            OutMidiFile.Write( MidiData.ToArray( ) );


            // Closing the writer flushes it and closes the underlying FileStream.
            OutMidiFile.Close( );


            Console.WriteLine( "Done!" );

        }
    }
}
