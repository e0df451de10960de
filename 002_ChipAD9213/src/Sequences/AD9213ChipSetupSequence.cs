using Chip.AD9213.Helpers;
using System;
using System.Collections;
using AnalogDevices.Csa;
using AnalogDevices.Csa.Evaluation.Chips.Data;
using AnalogDevices.Csa.Evaluation.Control;
using AnalogDevices.Csa.Evaluation.Data.Analysis;
using AnalogDevices.Csa.Evaluation.Devices.Parameters;
using AnalogDevices.Csa.Evaluation.Devices.Sequences;
using AnalogDevices.Csa.Exceptions;
using AnalogDevices.Csa.Transactions;
using AnalogDevices.Csa.Evaluation.Chips;
using AnalogDevices.Csa.Objects;
using System.Numerics;
using System.Linq;
using System.Threading;

namespace Chip.AD9213.Sequences
{
    /// <summary>
    /// This sequence would be used in the Create_Sequence SDU sequence, this is the sequence used to
    /// setup the AD9213 chip 
    /// </summary>
    [ContextName("AD9213Setup")]
    public class AD9213ChipSetupSequence : DeviceSequenceTransaction
    {
        /// <summary>
        /// Acces to the chip object, the one for which the sequence was created
        /// </summary>
        private AD9213ChipBase chip;
        #region RegmapAddesses
        //the keystart for default key
        private readonly byte[] ENG_KEY = {0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00 };
        // regAddress for access to eng_key0 Reg
        private const uint key_hdr_regmap = 0x0000;
        // regAddress for access to main digital bank
        private const uint main_regmap = 0x0000;
        //
        //regAddress to access to "eng_firmware_register_regmap"
        private const uint ad9213_eng_regmap = 0x1400;
        //regaddress for SPI_ONLY uP control
        private const uint spi_only_up_regmap = 0x0000;
        //
        // regAddress for access to core_reset_MessageReg
        private const uint core_reset_MessageReg = 0x0340;
        //
        // regmap address to access to Custom Blockram CM3 Control 
        private const uint ad9213_cust_uP_reg = 0x1500;
        //
        // regmap address to access to clock p0 Analog
        private const uint clock_regmap_ana = 0x1200;
        //
        //regmap address to access to clock p1 Digital
        private const uint clock_regmap_dig = 0x1240;
        //
        // regAddress to access to master bias register bank
        private const uint master_bias = 0x1100;
        //
        // regAddress to access to subadc_stg1spi0_flash1 register bank
        private const uint subadc_stg1spi0_flash1 = 0x0700;
        //
        // regAddress to access to subadc_stg1spi0_stage1 register bank
        private const uint subadc_stg1spi0_stage1 = 0x0780;
        //
        // regAddress to access to refadc Register bank
        private const uint refadc   = 0x1040;
        //
        // regAddres to access to c2c digital Register bank
        private const uint c2c_dig_regmap = 0x0480;
        //
        // regAddress to access to lcpll_28nm bank
        private const uint lcpll_28nm = 0x0500;
        // regAddress to access to jtx_qbf_nova
        private const uint jtx_qbf_nova = 0x0500;
        // regaddress to access to datapath & controlStore
        private const uint dig_dp_regmap = 0x0600;
        // indicates if reg banks are mirrored
        private const bool IS_MIRRORED = true;
        // regAddress to access to "External CRP Register Bank"
        private const uint ext_crp_regmap = 0x1000000;
        // regAddress to access to AltBootReg in "External CRP Register Bank"
        private const uint ext_core_reset_AltBootReg = 0x1001B00;
        // regAddress to access to External Irq Glue, top_irq to reset
        private const uint ext_irq_glue_regmap = 0x1002000;
        #endregion

        /// <summary>
        /// DeviceSequenceTransaction constructor
        /// </summary>
        public AD9213ChipSetupSequence() : base() { }

        /// <summary>
        /// Context could be null due to design, we just want to act upon change in the context
        /// </summary>
        public override IObjectNode Context
        {
            get ///NOSONAR
            {
                return base.Context;
            }

            set
            {
                base.Context = value;
                if(value != null)
                {
                    // The setter caches the chip so helper methods can use it; a context of
                    // another type leaves it null, which DoInvoke rejects.
                    this.chip = this.Context as AD9213ChipBase;                   
                }
                else
                {
                    this.chip = null;
                }              
            }
        }

        ///<summary>
        /// Starts the sequence execution for the last context. To execute
        /// the sequence starting from another context, create a new transaction
        /// for that context and execute the new transaction instead
        /// </summary>
        protected override void DoInvoke()
        {
            // The chip is cast again here because the context may have been replaced since the
            // setter last ran.
            this.chip = this.Context as AD9213ChipBase;
            if (this.chip != null)
            {
                string chipName = this.chip.Name;
                setupFusedChip(chipName);
            }
            else
                throw new InvalidCastException("Can't cast Context to AD9213 Chip.");                   
        }
        /// <summary>
        /// setup de chip for AD9213 or AD9219, this is the entry point to setup the chip
        /// setup the chip if revision 0, or revison 1
        /// </summary>
        private void setupFusedChip(string chipName)
        {
            // This runs before the revision read so that register 6 is read with the interface
            // already configured.
            chip.writeRegister(0x00, 0x24); // Forcing 70% 
            setBitField(main_regmap, 0x0000, 2, 1, 1, IS_MIRRORED);
            BigInteger dieRevision = chip.readRegister(6);
            // Die revision 0 takes the R0 path, 1 and 3 take the R1 path, and any other value
            // stops setup without touching further registers.
            if (dieRevision == 0)
                setupChipR0(chipName);
            else if (dieRevision == 1 || dieRevision == 3)
                setupChipR1(chipName);
            else
                throw new Exception("Unsupported chip die revision.");
        }

        private void setupChipR1(string chipName)
        {
            if (chip.readRegister(0x0342) != 0x1f) 
            { }
            //hwconfig page 18  
            setBitField(main_regmap, 0x26, 3, 1, 1);

            if (chip.readRegister(0x0342) != 0xff) 
            { }
            setBitField(dig_dp_regmap,0x81, 4, 1, 1); //ADC engine locked, Set Digital Reference Measurement, BF ADC Engine Locked
            //Enable adccal
            DeviceSequenceTransaction autoCalibration;
            // Auto-calibration is optional; when the chip has no such sequence, setup carries on
            // without it.
            if (chip.Sequences.TryGetSequence(DeviceSequenceId.EnableAutoCalibration, out autoCalibration) && autoCalibration != null)
                TransactionManager.ExecuteTransaction(autoCalibration);

            if (chipName == "AD9217") //Extra Steps For AD9217 Range Gain To Match With AD9208 And AD9209
            {
                // Enabling and then disabling this bit gives a single pulse, so the two writes
                // must stay in this order.
                setBitField(c2c_dig_regmap, 0x43, 0, 1, 1);  //ENA_C2C_LL energises range gain cfr c2c
                setBitField(c2c_dig_regmap, 0x43, 0, 1, 0);  //DIS_C2C_LL energises range gain cfr c2c
            }
        }

        private void setupChipR0(string chipName)
        {
            // Extra Steps For AD9217 Range Gain To Match With AD9208 And AD9209
            if (chipName == "AD9217")
            {
                // The read-back after the raw write makes sure the write has reached the part
                // before the bitfield toggles on the same register.
                chip.writeRegister(0x04A1, 0x12); //ENA_C2C_LL
                chip.mReadRegister(0x04A1);
                setBitField(c2c_dig_regmap, 0x3D, 0, 1, 0);  //DIS_C2C_LL
                setBitField(c2c_dig_regmap, 0x3D, 0, 1, 1);  //ENA_C2C_LL energises range gain cfr c2c
            }

            // WORKAROUND for  AD9213 Rev 0 only: JESD_EN assertion glitch issue

            //the AD9213 v1 chip was released with POR on digital engine reset. 
            //For next versions (V3 is coming), the AltBootReg, at address 0x1001B00,
            //has been introduced to remove the reset activation at POR.
            //Its 20th bit is RESET_ENG_EN, which has to be deasserted in AD9213 V1

            //disable ENG_RESET (external address)
            setBitField(ext_core_reset_AltBootReg, 16, 19, 1, 1);
            // The mirrored write updates bit 0 and its mirror, bit 7, in one byte, and the 100 ms
            // sleep gives the reset time to settle before the mode change.
            setBitField(main_regmap, 0, 0, 1, 1, IS_MIRRORED);
            Thread.Sleep(100);

            /*Get chip out of SPI_ONLY uP mode*/
            setBitField(main_regmap, 0x26, 3, 1, 1);

            //For VPIO: 
            if (chipName == "AD9217")
            {
                setBitField(c2c_dig_regmap, 0x43, 0, 1, 1);  //ENA_C2C_LL
                setBitField(c2c_dig_regmap, 0x43, 0, 1, 0);  //DIS_C2C_LL
                chip.mReadRegister(0x04BF); //dummy read here.
            }
            else
            {
                // The parameter data is cast straight to byte, so it must hold a byte value or the
                // cast throws.
                object jtx_np_cfg_data = chip.Parameters["jtx_np_cfg"].Data;

                chip.writeRegister(0x0525, (byte)jtx_np_cfg_data);
                chip.readRegister(0x0525);
                setBitField(lcpll_28nm, 0x25, 5, 1, 0x00);
                chip.mReadRegister(0x0525);
                chip.mReadRegister(0x0501); //dummy read here.
            }

        }
        /// <summary>
        /// default chip setup sequence
        /// </summary>
        private  void setupChip()
        {
            chip.writeRegister(0x00, 0x24); // Forcing 70% 

            #region setup_kernel
            setEngKey(ENG_KEY);
            setBitField(main_regmap, 0x25, 0, 1, 1);
            setBitField(ext_crp_regmap, 0x404, 8, 1, 1);
            chip.writeRegister(0x1507, 0x3F);
            setBitField(ad9213_cust_uP_reg, 0x07, 0, 1, 0);
            setBitField(ad9213_cust_uP_reg, 0x07, 1, 1, 0);
            setBitField(ad9213_eng_regmap, 0x45, 0, 1, 1);
            setBitField(ad9213_eng_regmap, 0x45, 1, 1, 1);
            setBitField(ad9213_eng_regmap, 0x45, 2, 1, 1);
            setBitField(ad9213_eng_regmap, 0x45, 3, 1, 1);
            setBitField(main_regmap, 0x32, 0, 1, 1);  // desbl_errata
            setBitField(ext_core_reset_AltBootReg, 16, 19, 1, 1);  // ENG_RESET_DISABLE
            setBitField(main_regmap, 0x25, 0, 1, 0);
            Thread.Sleep(1000);
            // Bit 3 of register 0x0340 signals firmware start. Polling every 100 ms for up to 52
            // reads gives roughly a 5 s limit after the 1 s wait.
            uint firmwareStarted = (uint)chip.readRegister(0x0340) >> 3 & 1;
            int polls = 0;
            while (firmwareStarted != 1)
            {
                if (polls > 50)
                {
                    throw new Exception("Can't start firmware!");
                }
                firmwareStarted = (uint)chip.readRegister(0x0340) >> 3 & 1;
                Thread.Sleep(100);
                polls++;
            }

            // Sixteen bits at offset 0 cover a field wider than one byte, which this external
            // 32-bit register can hold.
            setBitField(ext_irq_glue_regmap, 0x1C, 0x00, 16, 0);
            Thread.Sleep(500);
            setBitField(core_reset_MessageReg, 0x00, 3, 1, 1);
            Thread.Sleep(500);
            setBitField(ad9213_cust_uP_reg, 0x1B, 0, 1, 0);  // svsmdis

            setBitField(clock_regmap_ana, 4, 0, 6, 8);  // Programming PLL P0
            setBitField(clock_regmap_ana, 2, 0, 6, 8);
            // This field is cleared and set again below with a 1 s gap; the sequence relies on
            // that toggle rather than just on the final value.
            setBitField(clock_regmap_dig, 0, 0, 3, 3);  // refl_fs reset, clk_os, and dclkin_dv toggle to help window at POR
            Thread.Sleep(100);

            chip.writeRegister(0xF88, 0x04);
            chip.writeRegister(0xF00, 0x14); //bypass_bgr_ok to ensure that BGR gets ready.
            setBitField(master_bias, 4, 0, 4, 9);  // Modification of master bias of adc. Default value is 6

            // setting value 0 for flash_bias to make it as 0.7V
            setGroupBitFields(subadc_stg1spi0_flash1, 7, 0, 4, 0);

            //setting a value of 1 for stage_bias to set it 0.15mA
            setBitField(master_bias, 16, 0, 4, 2);
            // setGroupBitFields writes the same field in nine register banks spread 0x100 apart
            // from the base.
            setGroupBitFields(subadc_stg1spi0_stage1, 5, 3, 1, 1);

            // flash and stage gain
            setGroupBitFields(subadc_stg1spi0_stage1, 2, 6, 2, 3);
            setGroupBitFields(subadc_stg1spi0_stage1, 2, 2, 2, 3);

            setBitField(refadc, 7, 0, 4, 15);  // increase cm_ext to 0.611v from 0.6v

            // new values for performance enhancement
            chip.writeRegister(0x1040, 0xD4);
            setBitField(refadc, 5, 0, 8, 88);
            setBitField(clock_regmap_dig, 1, 5, 3, 1);  // dclkin_dv toggle to help window alignment
            setBitField(clock_regmap_dig, 0, 0, 3, 0);
            Thread.Sleep(1000);
            setBitField(clock_regmap_dig, 0, 0, 3, 3);
            /*JESD issue fixes No LMFC Error fix */
            setBitField(c2c_dig_regmap, 0x32, 0, 1, 0);
            setBitField(lcpll_28nm, 0x70, 0, 1, 0);
            chip.writeRegister(0x0503, 0x17);
            // The period registers are set to 0xFF while the loop is disabled, then cleared once
            // it is enabled again at 0x70.
            setBitField(lcpll_28nm, 0x3B, 0, 8, 0xFF);
            setBitField(lcpll_28nm, 0x3C, 0, 8, 0xFF);
            Thread.Sleep(100);
            chip.writeRegister(0x0520, 0x8F);
            chip.writeRegister(0x0522, 0x1F);
            chip.writeRegister(0x0524, 0x0B);
            chip.writeRegister(0x0503, 0x16);
            chip.writeRegister(0x0504, 0x10);
            chip.writeRegister(0x0509, 0x02);
            chip.writeRegister(0x0524, 0xCB);           

            chip.writeRegister(0x05D2, 0xFF);
            chip.writeRegister(0x05D3, 0xFF);
            chip.writeRegister(0x05B0, 0x00);
            chip.writeRegister(0x05B1, 0x00);

            setBitField(lcpll_28nm, 0x70, 0, 1, 1);
            setBitField(lcpll_28nm, 0x3B, 0, 8, 0x00);  //Set 16b period MSB 0
            setBitField(lcpll_28nm, 0x3C, 0, 8, 0x00);  //Set 16b period LSB 0
            Thread.Sleep(100);
            chip.writeRegister(0x0503, 0x16);

            Thread.Sleep(500);
            #endregion
        }

        /// <summary>
        /// Applies a mask and sets data regValue for a specific group of bitfields
        /// </summary>
        private void setGroupBitFields(uint memapaddr, ushort regaddr, ushort offset, ushort width, uint data)
        {
            for (int i = 0; i < 9; i += 1)
            {
                // Bank i lies 0x100 * i from the base: with base 0x0700 the banks are 0x0700,
                // 0x0800, 0x0900 and so on up to 0x0F00.
                setBitField(memapaddr + 0x100 * (uint)i, regaddr, offset, width, data);
            }
        }

        private void setEngKey(byte[] key)
        {
            foreach (byte data in key)
            {
                // Every key byte goes to the same register 0x10, so the order of the bytes is the
                // order they are written.
                chip.writeRegister(0x10, data);
            }
        }
        /// <summary>
        ///  Writes a value regValue in data to an external register, 
        ///  using the selected address as base via the SPI
        /// </summary>
        private void writeExtRegister(uint memapaddr, ushort address, ulong data)
        {
            setSpiBaseAddress(memapaddr);
            // External registers are reached through a 0x4000 window after the base is set, with
            // four byte registers per 32-bit value, least significant byte first.
            ushort regaddress = (ushort)(0x4000 + address);
            for (int dataShift = 0; dataShift < 4; dataShift++)
            {
                byte dbyte = (byte)((data >> (dataShift * 8)) & 0xFF);
                chip.writeRegister((ushort)(regaddress + dataShift), dbyte);
            }
        }
        /// <summary>
        ///  Read a value regValue in data from an external register, 
        ///  using the selected address as base via the SPI
        /// </summary>
        private BigInteger readExtRegister(uint memapaddr, ushort address)
        {
            setSpiBaseAddress(memapaddr);
            address = (ushort)(0x4000 + address);
            BigInteger data = 0;
            for (int offset = 0; offset < 4; offset += 1)
            {
                BigInteger spidata = chip.readRegister((ushort)(address + offset));
                data = data + (spidata << (8 * offset));
            }
            return data;
        }

        /// <summary>
        /// Apply a mask and sets data value for a specific bitfield in a specific register
        /// </summary>
        private void setBitField(uint memapaddr, ushort regaddr, ushort offset, ushort width, uint data, bool mirrored = false)
        {
            bool noMemMap = true;
            // Addresses up to 0xFFFF are added to regaddr and accessed directly; larger ones go
            // through the external base window. The sum is cast to ushort and wraps past 0xFFFF.
            if (memapaddr <= 0xFFFF)
            {
                regaddr = (ushort)(memapaddr + regaddr);
                noMemMap = false;
            }
            uint iReadMemVal = 0;
            uint iCalcWriteMemVal;
            if (noMemMap)
            {
                iReadMemVal = (uint)readExtRegister(memapaddr, regaddr);
                // The external path passes reg32 as true, so mirroring uses a 32-bit layout with
                // no width check.
                iCalcWriteMemVal = mirrored ? calNewMirroredRegData(offset, width, iReadMemVal, data, noMemMap) :
                                              calNewRegData(offset, width, iReadMemVal, data);
                writeExtRegister(memapaddr, regaddr, iCalcWriteMemVal);
            }
            else
            {
                iReadMemVal = (uint)chip.readRegister(regaddr);
                iCalcWriteMemVal = mirrored ? calNewMirroredRegData(offset, width, iReadMemVal, data, false) :
                                              calNewRegData(offset, width, iReadMemVal, data);
                chip.writeRegister(regaddr, iCalcWriteMemVal);
            }
        }
        /// <summary>
        ///Modifies reg value with the new data and sets offset and width     
        /// </summary>

        private uint calNewRegData(ushort offset, ushort width, uint regValue, uint data)
        {
            // The mask starts as all ones and the field bits are cleared. For offset 2 and width 1
            // it is 0xFFFFFFFB.
            BitArray ba = new BitArray(32, true);
            for (int i = offset; i < offset + width; i++)
            {
                ba[i] = false;
            }
            var conv = new int[1];
            ba.CopyTo(conv, 0);
            int mask = conv[0];
            int tmp = (int)regValue & mask;
            data = data << offset;
            // XOR acts as OR here only while data fits in width bits; wider data would flip bits
            // outside the field.
            return (uint)tmp ^ data;
        }

        /// <summary>
        /// mir registers: Modifies reg value with the new data and sets offset,wid and wr for a mirrored register     
        /// </summary>
        private uint calNewMirroredRegData(ushort offset, ushort width, uint regValue, uint data, bool reg32 = false)
        {
            // For an 8-bit mirrored register the field must fit within 3 bits, counted from the
            // offset modulo 4. Bits i and 7-i are written together.
            int wid_temp = offset > 3 ? offset - 4 : offset;
            if (!reg32 && (wid_temp + width > 3))
                throw new ArgumentOutOfRangeException("Can't set this bitfield in a mirrored register");
            var ba = reg32 ? new BitArray(32, true) : new BitArray(8, true);
            for (int i = offset; i < offset + width; i++)
            {
                ba[i] = false;
                ba[ba.Length - 1 - i] = false;
            }
            var conv = new int[1];
            ba.CopyTo(conv, 0);
            int mask = conv[0];
            int tmp = (int)regValue & mask;
            // The mirror copy lands at bit 8-offset-width. For offset 2, width 1 and data 1, the
            // result sets bits 2 and 5.
            uint mir_wr = (data << (8 - offset - width));
            data = data << offset;
            return (uint)tmp ^ data ^ mir_wr;
        }
        /// <summary>
        /// sets the memory key base address to access environment dependent registers
        /// </summary>
        private void setSpiBaseAddress(uint memapaddr)
        {
            // The 32-bit base goes least significant byte first into registers 0x20 through 0x23.
            chip.writeRegister(0x20, memapaddr & 0x000000FF);
            chip.writeRegister(0x21, (memapaddr & 0x0000FF00) >> 8);
            chip.writeRegister(0x22, (memapaddr & 0x00FF0000) >> 16);
            chip.writeRegister(0x23, (memapaddr & 0xFF000000) >> 24);
        }
    }

    /// <summary>
    /// SPI Extension methods
    /// </summary>
    internal static class AD9213Extensions
    {
        static AD9213Extensions()
        {
        }
        #region AuxMethods

        private static bool initDone = false;
        private static RawWriteRegisterTransaction writer;
        private static RawReadRegisterTransaction reader;
        private static WriteBitfieldTransaction bfWriter;
        private static ReadBitfieldTransaction bfReader;
        private static ReadRegisterTransaction mReader;
        #endregion

        private static void Init()
        {
            // The transactions are created once and reused by every caller, so concurrent calls
            // would overwrite each other's context and address.
            if (initDone)
                return;
            writer = TransactionManager.TransactionBroker.Create<RawWriteRegisterTransaction>();
            reader = TransactionManager.TransactionBroker.Create<RawReadRegisterTransaction>();
            bfWriter = TransactionManager.TransactionBroker.Create<WriteBitfieldTransaction>();
            bfReader = TransactionManager.TransactionBroker.Create<ReadBitfieldTransaction>();
            mReader = TransactionManager.TransactionBroker.Create<ReadRegisterTransaction>();
            initDone = true;
        }

        /// <summary>
        /// A wrapper the raw write register functions, given a chip , an address and a value
        /// </summary>
        public static void writeRegister(this StandardCaptureChip chip, ushort address, ulong data)
        {
            Init();

            writer.Context = chip; //NOSONAR 
            writer.Address = address; //NOSONAR
            writer.Data = data; //NOSONAR
            TransactionManager.ExecuteTransaction(writer); //NOSONAR
            writer.TryThrow(); //NOSONAR
        }
        /// <summary>
        /// A wrapper of the raw read register transaction, given a chip and an address, reads the value of the register in the chip
        /// </summary>
        public static BigInteger readRegister(this StandardCaptureChip chip, ushort address)
        {
            Init();
            reader.Context = chip;  //NOSONAR
            reader.Address = address; //NOSONAR
            TransactionManager.ExecuteTransaction(reader); //NOSONAR
            reader.TryThrow(); //NOSONAR
            return reader.Result;
        }

        /// <summary>
        /// Alternative method to read registers, works equal to readRegister()
        /// Used Method:mReadregister{calls ReadRegisterTransaction}
        /// </summary>
        public static BigInteger mReadRegister(this StandardCaptureChip chip, ushort address)
        {
            Init();

            mReader.Context = chip;   //NOSONAR 
            mReader.Address = address; //NOSONAR
            TransactionManager.ExecuteTransaction(mReader); //NOSONAR
            mReader.TryThrow(); //NOSONAR
            return mReader.Result; //NOSONAR
        }
        /// <summary>
        /// A wrapper bitfield write tranasaction, given a chip object, a bitfield name and a value sets the value to the chip's bitfield
        /// </summary>
        public static void writeBitField(this StandardCaptureChip chip, string bfName, ulong data)
        {
            Init();

            bfWriter.Context = chip; //NOSONAR
            // First throws when no bitfield has this name.
            var bitField = chip.MemoryMap.BitFields.First(b => b.Name == bfName);
            bfWriter.BitfieldToWrite = bitField; //NOSONAR
            bfWriter.Data = data; //NOSONAR
            TransactionManager.ExecuteTransaction(bfWriter); //NOSONAR
            bfWriter.TryThrow(); //NOSONAR
        }

        /// <summary>
        /// The data argument is never used; the bitfield is looked up only by name.
        /// </summary>
        public static BigInteger readBitField(this StandardCaptureChip chip, string bfName, ulong data)
        {
            Init();

            bfReader.Context = chip;
            bfReader.BitfieldName = bfName;
            TransactionManager.ExecuteTransaction(bfReader);
            bfReader.TryThrow();
            return bfReader.Result;
        }
    }
}
