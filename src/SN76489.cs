namespace Vgm2Midi
{
    // The SN76489 PSG of the Sega 8-bit systems: keeps the registers that Program turns into MIDI.
    public static class SN76489
    {
        // Tone periods of channels 0-2; [3] is the noise register.
        public static int[] ToneReg = new int[4];

        // Attenuation: 0 is loudest, 15 is off.
        public static int[] Levels = new int[4];

        // Game Gear stereo, 1 for on: [i, 0] is the right side, [i, 1] the left.
        public static int[,] Stereo = new int[4, 2];

        // The register the last latch byte chose.
        private static int LatchedChannel = 0;
        /// <summary>
        /// While this is true, a data byte writes its low four bits to the latched level, as the
        /// tone path below is skipped.
        /// </summary>
        private static bool LatchedVolume = false;

        public static void Reset( )
        {
            for ( int i = 0; i < 4; i++ )
            {
                ToneReg[i] = 0;
                // Every channel starts silent, at attenuation 15.
                Levels[i] = 15;
                Stereo[i, 0] = 1;
                Stereo[i, 1] = 1;
            }
        }

        /// <summary>
        /// A byte with bit 7 set is a latch: bits 5-6 pick the channel and bit 4 picks volume over
        /// tone.
        /// </summary>
        public static void WriteByte( byte Data )
        {
            int Value = Data & 0x0F;

            if ( ( Data & 0x80 ) != 0 )
            {
                // Latch a channel and register type, and write the low bits.
                LatchedChannel = ( Data >> 5 ) & 0x03;
                LatchedVolume = ( Data & 0x10 ) != 0;

                if ( !LatchedVolume && LatchedChannel < 3 )
                {
                    // A latch replaces only the low four bits of a tone period. For example, 254
                    // is written as latch nibble 14 and then data byte 15, which gives 15 << 4 |
                    // 14 = 254.
                    Value |= ToneReg[LatchedChannel] & 0x3F0;
                }
            }
            else if ( !LatchedVolume && LatchedChannel < 3 )
            {
                // The high six bits of a tone register.
                Value = ( ToneReg[LatchedChannel] & 0x0F ) | ( ( Data & 0x3F ) << 4 );
            }

            if ( LatchedVolume )
            {
                Levels[LatchedChannel] = Value;
            }
            else
            {
                // The noise register keeps only its low three bits.
                ToneReg[LatchedChannel] = LatchedChannel < 3 ? Value : Value & 0x07;
            }
        }

        public static void WriteStereoByte( byte Data )
        {
            for ( int i = 0; i < 4; i++ )
            {
                // Bit i is channel i's right side and bit i + 4 its left, so 0xFF turns every
                // channel on in both.
                Stereo[i, 0] = ( Data >> i ) & 1;
                Stereo[i, 1] = ( Data >> ( i + 4 ) ) & 1;
            }
        }
    }
}
