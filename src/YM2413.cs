using System;

namespace Vgm2Midi
{
    // The YM2413 (OPLL) FM chip: keeps the registers that Program turns into MIDI.
    public static class YM2413
    {
        public class OpllChannel
        {
            public bool KeyOn = false;
            public int InstrumentIndex = 0;
            public int Volume = 0;

            // Phase increment per sample at 44100 Hz: [0] modulator, [1] carrier.
            public double[] PhaseIncrement = new double[2];
        }

        public static uint OpllClock = 0;

        public static OpllChannel[] OpllChannels = new OpllChannel[9];

        private static byte[] Registers = new byte[0x100];

        // The frequency factor of each MULT value.
        private static double[] MultFactors = { 0.5, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 10, 12, 12, 15, 15 };

        // Modulator and carrier MULT of built-in instruments 1-15, from the chip's ROM.
        private static int[,] RomMults = { { 1, 1 }, { 3, 1 }, { 3, 1 }, { 1, 1 }, { 2, 1 }, { 1, 2 }, { 1, 1 }, { 3, 1 },
                                           { 1, 1 }, { 1, 1 }, { 3, 1 }, { 7, 1 }, { 1, 0 }, { 1, 1 }, { 1, 1 } };

        static YM2413( )
        {
            for ( int i = 0; i < 9; i++ )
            {
                OpllChannels[i] = new OpllChannel( );
            }
        }

        public static void Reset( )
        {
            Array.Clear( Registers, 0, Registers.Length );
            // With all registers cleared, every channel is key off, user instrument, volume 15.
            UpdateChannels( );
        }

        public static void Write( byte Reg, byte Val )
        {
            Registers[Reg] = Val;
            // Each write recomputes all nine channels from OpllClock, so the clock must be set
            // before the writes that should use it.
            UpdateChannels( );
        }

        private static void UpdateChannels( )
        {
            for ( int i = 0; i < 9; i++ )
            {
                OpllChannel Channel = OpllChannels[i];

                // The F-number has nine bits: eight from 0x10 + i and the ninth from bit 0 of 0x20
                // + i. Bits 1-3 of that register are the block and bit 4 is key on.
                int FNumber = Registers[0x10 + i] | ( ( Registers[0x20 + i] & 0x01 ) << 8 );
                int Block = ( Registers[0x20 + i] >> 1 ) & 0x07;

                Channel.KeyOn = ( Registers[0x20 + i] & 0x10 ) != 0;
                // The high nibble of 0x30 + i is the instrument and the low nibble its
                // attenuation.
                Channel.InstrumentIndex = Registers[0x30 + i] >> 4;
                // Attenuation 0 gives volume 15.
                Channel.Volume = 15 - ( Registers[0x30 + i] & 0x0F );

                // F-number x 2^block x (clock / 72) / 2^19 Hz, over the output rate.
                double Increment = FNumber * ( 1 << Block ) * ( OpllClock / 72.0 ) / ( 1 << 19 ) / 44100;

                for ( int Op = 0; Op < 2; Op++ )
                {
                    // The user instrument keeps its MULT in registers 0 and 1.
                    int Mult = Channel.InstrumentIndex == 0 ? Registers[Op] & 0x0F : RomMults[Channel.InstrumentIndex - 1, Op];

                    // F-number 290 at block 4 and clock 3579545 gives 290 x 16 x 49716 / 524288,
                    // about 440 Hz or 0.00998 per sample. A MULT of 2 doubles this.
                    Channel.PhaseIncrement[Op] = Increment * MultFactors[Mult];
                }
            }
        }
    }
}
