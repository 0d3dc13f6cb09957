using System;

namespace SF3Patcher
{
    /// <summary>
    /// the data type of a sector
    /// </summary>
    public enum DataType
    {
        /// <summary>
        /// audio
        /// </summary>
        AUDIO = 0,

        /// <summary>
        /// CDG
        /// </summary>
        CDG,

        /// <summary>
        /// MODE 1 FORM 1
        /// </summary>
        MODE1_2048,

        /// <summary>
        /// MODE 1 FORM 2
        /// </summary>
        MODE1_2352,

        /// <summary>
        /// MODE 2 FORM 1
        /// </summary>
        MODE2_2336,

        /// <summary>
        /// MODE 2 FORM 2
        /// </summary>
        MODE2_2352,

        /// <summary>
        /// CD-I FORM 1
        /// </summary>
        CDI_2336,

        /// <summary>
        /// CD-I FORM 2
        /// </summary>
        CDI_2352
    }

    /// <summary>
    /// Members count up from 0 and are not bit values, so they cannot be combined with |.
    /// </summary>
    public enum Flags
    {
        /// <summary>
        /// Digital copy permitted
        /// </summary>
        DCP,

        /// <summary>
        /// 4-channel audio
        /// </summary>
        CH4,

        /// <summary>
        /// preemphasis
        /// </summary>
        PRE,

        /// <summary>
        /// SCMS (serial copy management system)
        /// </summary>
        SCMS,

        /// <summary>
        /// Data track
        /// </summary>
        DATA,

        /// <summary>
        /// NONE is not zero, so default(Flags) reads as DCP rather than NONE.
        /// </summary>
        NONE
    }
}
