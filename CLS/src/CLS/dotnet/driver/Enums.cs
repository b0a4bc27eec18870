using System;
using System.IO;
using System.Threading;

namespace CLS.dotnet.driver
{
	/// <summary>
	/// Groups are numbered by base: 0x1000 for general errors, 0x2000 for dispensing and 0x3000 for
	/// insertion. Values in each group count up from its base, so inserting a member shifts every
	/// later value in that group.
	/// </summary>
	public enum CLS_eventCode
	{
		RET_SUCCESS			= 0,
		// required by Interface
		// api isnot started
		RET_ERROR_API_NOT_STARTED               = 0x1000,
		/// <summary>
		/// Equals 0x1001, one past RET_ERROR_API_NOT_STARTED.
		/// </summary>
		RET_ERROR_OTHER_REQUEST_CURRENTLY_ACTIVE,
		// device is offline
		RET_ERROR_DEVICE_OFFLINE,
		RET_ERROR_DEVICE_WENT_OFFLINE,
		RET_ERROR_DEVICE_NOT_IN_READY_STATE,

		// other request during operation
		RET_ERROR_ILLEGAL_REQUEST,
		RET_ERROR_DEVICE_COULD_NOT_HANDLE,
		RET_ERROR_EVENT_NOT_FOUND,

		// device is in error state
		RET_ERROR_DEVICE_IN_ERROR_STATE,

		// Dispensing error
		RET_ERROR_DISPENSE_REQUEST_FAILED       = 0x2000,
		/// <summary>
		/// Equals 0x2001. The dispensing codes run up to RET_ERROR_ILLEGAL_COIN_TYPE at 0x2004.
		/// </summary>
		RET_ERROR_UNEXPECTED_STATE_DURING_PAY_OUT,
		RET_ERROR_WHILE_DISPENSING_COINS,
		RET_ERROR_ILLEGAL_HOPPER_NO,
		RET_ERROR_ILLEGAL_COIN_TYPE,

		// Insertion error
		RET_ERROR_INSERTION_REQUEST_FAILED      = 0x3000,
		/// <summary>
		/// Equals 0x3001, and RET_ERROR_DISABLING_ACCEPTANCE_DENIED equals 0x3002.
		/// </summary>
		RET_ERROR_UNEXPECTED_STATE_DURING_PAY_IN,
	    RET_ERROR_DISABLING_ACCEPTANCE_DENIED,
	}
	public enum EVT_entyCategory
	{
		EVT_CATEGORY_INFORMATIONAL = 0x00,
		EVT_CATEGORY_ATTENTION     = 0x01,    
		EVT_CATEGORY_CRITICAL      = 0x02,    
		EVT_CATEGORY_SERVICE       = 0x03
	}
	public enum CLS_State
	{
		/// <summary>
		/// Values are implicit from 0 upward, so the order of these members fixes their numbers.
		/// Removing or reordering a member, including the NOT_USED placeholders, shifts every later
		/// value. CLS_ST_ERROR is 14.
		/// </summary>
		CLS_ST_NONE                    = 0x00,    
		CLS_ST_STARTUP                          ,    
		CLS_ST_INITIALIZATION                   ,    
		CLS_ST_READY                            ,    
		CLS_ST_DISPENSE                         ,    
		CLS_ST_ACCEPTANCE                       ,    
		CLS_ST_SETUP                            ,    
		CLS_ST_FW_UPDATE                        ,
		CLS_ST_PURGE                            ,
		CLS_ST_NOT_USED_1                       ,
		CLS_ST_AUTOMATIC_FILL                   ,
		CLS_ST_NOT_USED_2                       ,
		CLS_ST_AUTOMATIC_EMPTY                  ,
		CLS_ST_NOT_USED_3                       ,
		CLS_ST_ERROR                            ,
		CLS_ST_HOPPER_FW_UPDATE                 ,
		CLS_ST_EMPTY_HOPPER                     ,
		CLS_ST_MAINTAINANCE                     ,
		CLS_ST_ACCEPTOR_FW_UPDATE               ,
		CLS_ST_CLEANING                         ,

		/* New system state added for CS50/CS100 */
		CLS_ST_REJECT                           ,
		CLS_ST_INSERTION                        ,
		CLS_ST_POWER_DOWN                       ,
		CLS_ST_RESTART                          ,
		CLS_ST_CLEAR                            ,
		/// <summary>
		/// Being last, CLS_ST_COUNT equals the number of states before it, currently 25.
		/// </summary>
		CLS_ST_COUNT
	}
	public enum CLS_SystemEvent
	{
		// 0x8X Error Information
		READY_STATE_ENTERED                 = 0x8000,
		HOPPER_COUNT_MISMATCH               = 0x0001,
		HOPPER_DENOMINATION_MISMATCH        = 0x0002,
		HOPPER_COUNT_MATCH                  = 0x8003,

		MAIN_CONTROLLER_RAM_FAULT           = 0x0010,
		MAIN_CONTROLLER_STACK_WARNING       = 0x8011,
		MAIN_CONTROLLER_STACK_OVERFLOW      = 0x0012,
		MAIN_CONTROLLER_CX2_QUEUE_OVERFLOW  = 0x0020,
		MAIN_CONTROlLER_HOPPER_QUEUE_OVERFLOW= 0x0021,
		MAIN_CONTROLLER_CONTROL_REQUEST_QUEUE_OVERFLOW= 0x0022,

		// 0x8Exx : Coin input tray Error related events Information
		COIN_INPUT_TRAY_WAS_RESET           = 0x8E6D,
		COIN_INPUT_TRAY_COIN_PRESENT_DETECT = 0x8E6E,

		// 0x89xx: Coin output tray Error related events Information
		COIN_OUTPUT_TRAY_FULL               = 0x8901,
		COIN_OUTPUT_TRAY_NOT_FULL           = 0x8902,
		COIN_OUTPUT_TRAY_NOT_IN_POSITION    = 0x8903,
		COIN_OUTPUT_TRAY_IN_POSITION        = 0x8904,

		// 0x8Bxx : Conveyor Error
		CONVEYOR_OVERCURRENT_DETECTED       = 0x8B03,

		/// <summary>
		/// These two codes do not have the 0x8000 bit set, unlike the other entries in the coin
		/// input tray range.
		/// </summary>
		COIN_INPUT_TRAY_SENSORS_BLOCKED_DURING_POWERON     = 0x0E74,
		COIN_INPUT_TRAY_SENSOR_COIN_STUCK                  = 0x0E80,
	}
	public enum CLS_SystemEvent8X
	{
		/// <summary>
		/// Listed out of numeric order; the values are assigned explicitly, so order here does not
		/// matter.
		/// </summary>
		HOPPER_COMMUNICATION_FAILURE        = 0x65,
		HOPPER_RETRYING_COMMUNICATION       = 0x64,
		HOPPER_REPLYIED_WITH_NAK            = 0x66,
		HOPPER_REPLYIED_WITH_BUSY           = 0x67,
		TOO_FEW_COINS_IN_HOPPER             = 0x68,

		// Events added to ccTalk Channel Specification
		HOPPER_WAS_RESET                    = 0x69,
		// This event indicates that the hopper has detected a reset, either through
		// the power, or by interpretation of the CMD_SIMPLEPOLL within the Hopper
		HOPPER_REPLIED_WITH_WRONG_CHECKSUM = 0x6A,
		HOPPER_ENTER_IAP_ACK               = 0xC8,
		HOPPER_BEGIN_FIRMWARE_UPDATE_ACK   = 0xC9,
		HOPPER_UPLOAD_FIRMWARE_ACK         = 0xCA,
		HOPPER_FINISH_FIRMWARE_UPDATE_ACK  = 0xCB
	}
	public enum CLS_AcceptorEvent
	{
		NONE                 = 0x00,
		RESETTING_DEVICE     = 0x10,
		DEVICE_ERROR         = 0x20,
		TEACH_STATUS         = 0x30,
		TEACH_RESULT         = 0x31,
		COIN_ACCEPTED        = 0x40,
		POWER_EVENT          = 0x50,
		COIN_SORTED          = 0x70,
		COIN_REJECTED        = 0x80,
		COIN_MISROUTED       = 0x90,
		UNKNOWN_COIN         = 0xC0,
		POWER_BOARD_COMERR   = 0xFC,
		INFO_EVENTS          = 0xFE
	}
	public enum CLS_Hopper_State
	{
		UNKNOWN			= 0,
		EMPTY			= 1,
		LOW_CONINS		= 2,
		HIGH_COINS		= 3,
		FULL			= 4,
		NO_MORE_EMPTY	= 5,
		NO_MORE_LOW		= 6,
		NO_MORE_HIGH	= 7,
		NO_MORE_FULL	= 8
	}
	public enum CLS_Hopper_Status
	{
		/// <summary>
		/// Only the listed codes exist; zero means the hopper is not inhibited.
		/// </summary>
		NONE									= 0x00,  // Normal/not inhibited

		// Anything that wont inhibit this hopper
		SENSOR_OPTO_2_BLOCKED_AT_STARTUP		= 0x02,
		COIN_EJECT_TIMEOUT_EXCEED				= 0x03,
		OPTO_2_PULSE_DURATION_TIMEOUT			= 0x08,
		OVERCURRENT								= 0x0A
	}
	public enum CLS_JustRestetCode
	{
		DEVICE_WAS_RESET         = 0x00,
		MOTHERBOARD_RESET        = 0x01
	}
	public enum CLS_FailedComponet
	{
		/// <summary>
		/// NONE is 0xFF, not 0, because 0x00 already names MAIN_SYSTEM.
		/// </summary>
		NONE              = 0xFF,
		MAIN_SYSTEM       = 0x00,
		HOPPER_1          = 0x01,
		HOPPER_2          = 0x02,
		HOPPER_3          = 0x03,
		HOPPER_4          = 0x04,
		HOPPER_5          = 0x05,
		HOPPER_6          = 0x06,
		HOPPER_7          = 0x07,
		HOPPER_8          = 0x08,
		COIN_OUT_TRAY     = 0x09,
		ACCEPTOR          = 0x0A,
		CONVEYOR          = 0x0B,
		/// <summary>
		/// Values 0x0C and 0x0D are not assigned.
		/// </summary>
		COIN_IN_TRAY      = 0x0E,
		AUX_IO            = 0x0F,
		UI                = 0x10,
		POWER_PCB         = 0x11
	}
	public enum CLS_AcceptorErrors : int
	{
		ERR_COIN_JAM             = 0x10,
		ERR_OPTICAL_SENSOR       = 0x11,
		ERR_CENTRIFUGE           = 0x15,
		ERR_BELT_JAM             = 0x16,
		ERR_MEASUREMENT_SM       = 0x18,
		ERR_COMPENSATION_SM      = 0x19,
		ERR_LOW_VOLTAGE          = 0x20,
		ERR_HIGHT_VOLTAGE        = 0x21,
		ERR_DATA_CHECKSUM        = 0x30,
		ERR_FIRMWARE_CHECKSUM    = 0x31,
		ERR_HARDWARE             = 0x32,
		ERR_TRASPORT_BELT        = 0x42,
		ERR_SENSOR1              = 0x51,
		ERR_SENSOR2              = 0x52,
		ERR_SENSOR3              = 0x53,
		ERR_SENSOR4              = 0x54,
		ERR_SENSOR5              = 0x55,
		ERR_SENSOR6              = 0x56,
		ERR_SENSOR7              = 0x57,
		ERR_SENSOR8              = 0x58,
		ERR_PUT                  = 0x60,
		ERR_GET                  = 0x61
	}
	public enum CLS_EventsInformational
	{
		FLASHUPDATE_OK             = 0xF0,
		FLASHUPDATE_FAILED         = 0xF1,
		VALID_CLOSE_COIN           = 0xF2,
		SLUG_CLOSE_COIN            = 0xF3,
		ACCEPT_COUNTER_CORRECTED   = 0xF9,
		UNWANTED_RESET             = 0xFA,
		ALL_COIN_SORTED            = 0xFB
	}
	public enum CLS_CoinRejectCode
	{
		SORTER_TIMEOUT             = 0x60,
		ACCEPTANCE_TIMEOUT         = 0x61,
		UNEXPECTED_ACCEPTION       = 0x63,
		UNEXPECTED_REJECTION       = 0x64,
		COIN_ROUTING_ERR           = 0x65,
		DEVICE_DISABLED            = 0x80,
		INHIBIT_OR_HOPPER_FULL     = 0x81,
		SECURITY_LEVEL             = 0x83,
		DEVICE_ERROR               = 0x90,
		CLOSE_COIN                 = 0x91,
		POLLING_TIMEOUT            = 0x93,
		COIN_NOT_POLLED            = 0x94,
		CP_SENSOR_BLOKED           = 0x96,
		EVENT_BUFFER_FULL          = 0x99,
		PREVIOUS_COIN_ACCEPTING    = 0x9B,
		PREVIOUS_COIN_REJECTING    = 0x9C,
		OPTICAL_SENSOR_BLOCKED     = 0x9D,
		MISSING_VALID_COIN         = 0x9E,
		MISSING_SLUG               = 0x9F,
		MISSING_COIN_IN_PATH       = 0xA0
	}
	public enum CLS_UnknownCoinCode
	{
		/// <summary>
		/// Zero means no error. Several codes share values with CLS_CoinRejectCode, so converting
		/// between the two enums keeps the meaning only for those shared values.
		/// </summary>
		NOERROR_UNKNOWN_COIN = 0x00,

		//-------------------- Reject coin codes -----------------

		//Reject Coin 1
		//0x63 R99 99 Unexpected Acceptation  reconfigure the coins on the accept rule on the cassette or adjust the tolerances on the measures–
		UNEXPECTED_ACCEPTION = 0x63,

		//0x80 R128 Device Disable
		DEVICE_DISABLED = 0x80,

		//0x81 R129 Inhibit Or Hopper Full
		INHIBIT_OR_HOPPER_FULL = 0x81,

		//0x83 R131 Security Level Coin measures reach the configuration of the security rules.–
		SECURITY_LEVEL = 0x83,

		//0x90 R144 Device Error
		DEVICE_ERROR = 0x90,

		//0x91 R145 Close Coin The measures of tha coin are superior athe maximum diameter configured–
		CLOSE_COIN = 0x91,

		//0x93 R147 Polling Timeout
		POLLING_TIMEOUT = 0x93,

		//0x94 R148 Coin Not Polled
		COIN_NOT_POLLED = 0x94,

		/// <summary>
		/// Not present in CLS_CoinRejectCode.
		/// </summary>
		SORTER_ACTIVE = 0x95,

		//0x96 R150 Cp Sensor Bloked
		CP_SENSOR_BLOKED = 0x96,

		TICKNESS_SENSOR_MEASUREMENT_TIMEOUT = 0x98,

		//0x99 R153 Event Buffer Full
		EVENT_BUFFER_FULL = 0x99,

		//0x9B R155 Previous Coin Accepting
		PREVIOUS_COIN_ACCEPTING = 0x9B,

		//0x9C R156 Previous Coin Rejecting Now a coin must be accepted during the configured time while it is rejecting–
		PREVIOUS_COIN_REJECTING = 0x9C,

		//0x9D R157 Optical Sensor Blocked The OS is blocked before the coin is done–
		OPTICAL_SENSOR_BLOCKED = 0x9D,

		//0x9E R158 Missing Valid Coin There is no coin in front of the optical sensor to do the measurement–
		MISSING_VALID_COIN = 0x9E,

		//0x9F R159 Missing slug
		MISSING_SLUG = 0x9F,

		//0xA0 R160 Missing Coin In Path
		MISSING_COIN_IN_PATH = 0xA0,

		/// <summary>
		/// The range from 0xC0 up is specific to this enum and has no match in CLS_CoinRejectCode.
		/// 0xC0 matches the number of CLS_AcceptorEvent.UNKNOWN_COIN, but the two enums are
		/// separate types.
		/// </summary>
		MEASUREMENT_TIMEOUT = 0xC0,

		DIAMETER_TOO_BIG = 0xC1,

		UNEXPECTED_SHAPE = 0xC2,

		DIAMETER_TRIGGER = 0xC3,

		COIN_OVERSIZE = 0xC4,

		COIN_UNDERSIZE = 0xC5,

		SANDWICH = 0xC6,

		DIAMETER_TIMING_MISMATCH = 0xC7,

		NOT_INDUCTIVE = 0xC8
	}
}
