/*
 * Maps a table index 0 to 3 onto the register addresses used to write a table, read it back and
 * read its CRC. The write and read addresses are the same register. Any other index makes the
 * constructor throw IndexOutOfRangeException, so a constructed object always holds one valid set
 * of addresses.
 */
using System;

namespace ElvoLio
{
    public class Table_Regs
    {
        public byte index;
        public Registers.Addr Table_write;
        public Registers.Addr Table_read;
        public Registers.Addr Table_CRC_read;
        public Table_Regs(byte _index)
        {
            index = _index;
            // For example, index 2 gives Table_2 (30) for writing and reading and Table_2_CRC
            // (26).
            if (index == 0)
            {
                Table_write = Registers.Addr.Table_0;
                Table_read = Registers.Addr.Table_0;
                Table_CRC_read = Registers.Addr.Table_0_CRC;
            }
            else if (index == 1)
            {
                Table_write = Registers.Addr.Table_1;
                Table_read = Registers.Addr.Table_1;
                Table_CRC_read = Registers.Addr.Table_1_CRC;
            }
            else if (index == 2)
            {
                Table_write = Registers.Addr.Table_2;
                Table_read = Registers.Addr.Table_2;
                Table_CRC_read = Registers.Addr.Table_2_CRC;
            }
            else if (index == 3)
            {
                Table_write = Registers.Addr.Table_3;
                Table_read = Registers.Addr.Table_3;
                Table_CRC_read = Registers.Addr.Table_3_CRC;
            }
            else
            {
                throw new IndexOutOfRangeException("Table index out of range.");
            }
        }
    }
}
