/*
 * Declares the shared enumerations for device models, parameter and sub-parameter kinds, input
 * sources, USB package and command kinds, and USB connection modes, plus one equalizer band type.
 * Members without explicit values are numbered from zero in declaration order, so inserting or
 * reordering members shifts the numbers of later ones.
 */
namespace SolveVio
{
    public enum ModelType
    {
        /// <summary>
        /// None has value zero, so it is what default(ModelType) gives.
        /// </summary>
        None,
        SPIKE4818,
        SPIKE4815,
        SPIKE3812,
        SPIKE3610,
        T141,
        MAGICSET2100,
        T122,
        CLASSICSET2100,
        PS182,
        NX183,
        D2
    }

    public enum ParamType
    {
        /// <summary>
        /// NOPARAM is zero, the value of an unset ParamType.
        /// </summary>
        NOPARAM,
        VOLUME,
        DELAY,
        CONFIG,
        MODE,
        EQ,
        VOLUME_SYS,
        VOLUME_SAT,
        VOLUME_SUB,
        VOLUME_L,
        VOLUME_R,
        DELAY_SYS,
        DELAY_SAT,
        DELAY_SUB,
        DELAY_L,
        DELAY_R,
        EQ1,
        EQ2,
        EQ3,
        EQ4,
        EQ5,
        PINKNOISE,
        INPUT,
        MODEL,
        VERSION,
        PRESET_NAME,
        OPTION
    }

    public enum SubParamType
    {
        NO,
        EQ_STATE,
        EQ_TYPE,
        EQ_BOOST,
        EQ_FREQ,
        EQ_Q
    }

    public enum InputSourceType
    {
        ANALOG,
        PINKNOISE
    }

    public enum PackageType
    {
        /// <summary>
        /// USB_NULL is zero, the default PackageType.
        /// </summary>
        USB_NULL,
        USB_DATA,
        USB_PARAM,
        USB_UDATE,
        USB_CMD,
        USB_SCAN,
        USB_PRESET,
        USB_PRESETNAME,
        USB_VERSION
    }

    public enum CommandType
    {
        /// <summary>
        /// CMD_NULL is zero, the default CommandType.
        /// </summary>
        CMD_NULL,
        CMD_ACCEPT,
        CMD_GET_DATA,
        CMD_GET_VERSION,
        CMD_GET_PRESET,
        CMD_GET_PRESETNAME,
        CMD_SET_PRESET,
        CMD_SET_PRESETNAME,
        CMD_SCAN_MODE,
        CMD_UPDATE_MODE,
        CMD_UPDATE_DONE,
        CMD_INIT_MODE
    }

    public enum ModeUSB
    {
        /// <summary>
        /// ModeUSB_OFF is zero, the default mode.
        /// </summary>
        ModeUSB_OFF,
        ModeUSB_Init,
        ModeUSB_DataInit,
        ModeUSB_PresetNameInit,
        ModeUSB_Scan,
        ModeUSB_Update,
        ModeUSB_UpdateError,
        ModeUSB_Data
    }
}

namespace SolveVio.Enums
{
    /// <summary>
    /// Equalizer band types; PEQ is the default band type.
    /// </summary>
    public enum EqType
    {
        /// <summary>
        /// The value is explicitly 4 and no member has zero, so default(EqType) is not PEQ.
        /// </summary>
        PEQ = 4
    }
}
