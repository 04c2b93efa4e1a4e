/*
 * Defines a fixed set of JWT error results, each a shared static instance built from one Result
 * member. The constructor passes the member's ordinal and this class's facility to buildHResult.
 * It keeps the member's name as both message and Name. ErrorCode, Facility and Name are the
 * HRESULT overrides that callers read back from those shared instances.
 */
using LandeRen.Foundation.Common;

namespace LandeRen.Foundation.Crypto.JWT
{
    public class JWTHRESULT : HRESULT
    {
        /// <summary>
        /// This field must stay declared above the static instances. Static initializers run in
        /// textual order, so moving it below them would build every instance while it still held 0.
        /// </summary>
        private static ushort FACILITY = 0x0001;

        /// <summary>
        /// Each member's ordinal is its code within the facility, from 0 for DO_NOT_USE to 27 for
        /// JWT_BEFORE_USE_EXCEPTION. Inserting or removing a member anywhere but the end shifts the
        /// code of every member after it.
        /// </summary>
        public enum Result
        {
            //WARNING position my NOT change!!!  Old software which is not being updated depends on these values!!!!
            DO_NOT_USE,
            NOT_SUPPORTED,
            SERVICE_TYPE_NULL,
            URI_ERROR,
            CTX_NULL,
            INVALID_PROTECTED_DATA,
            SECRETSTORE_ERROR,
            KEYSTORE_ERROR,
            TRUSTSTORE_ERROR,
            MK_ERROR,
            KCV_ERROR,
            MK_KCV_MISMATCH,
            INVALID_KEY_ID,
            KEY_NOT_FOUND,
            KEY_ERROR,
            CERTIFICATE_NOT_FOUND,
            CERTIFICATE_ERROR,
            CERTIFICATE_CHAIN_EMPTY,
            ENCRYPTION_ERROR,
            SIGNING_ERROR,
            DERIVATION_ERROR,
            JWT_FORMAT_INVALID,
            JWT_VERIFICATION_ERROR,
            JWT_MISSING_CLAIMS,
            JWT_INVALID_CLAIM,
            JWT_VALIDATION_ERROR,
            EXPIRED_JWT_EXCEPTION,
            JWT_BEFORE_USE_EXCEPTION
        }

        /// <summary>
        /// There is one shared instance per Result member, named after that member. For
        /// KEY_NOT_FOUND the name is the string "KEY_NOT_FOUND" and the ordinal passed on is 13. A
        /// new result needs both an enum entry and a matching field here.
        /// </summary>
        public static JWTHRESULT DO_NOT_USE = new JWTHRESULT(Result.DO_NOT_USE.ToString(), Result.DO_NOT_USE);
        public static JWTHRESULT NOT_SUPPORTED = new JWTHRESULT(Result.NOT_SUPPORTED.ToString(), Result.NOT_SUPPORTED);
        public static JWTHRESULT SERVICE_TYPE_NULL = new JWTHRESULT(Result.SERVICE_TYPE_NULL.ToString(), Result.SERVICE_TYPE_NULL);
        public static JWTHRESULT URI_ERROR = new JWTHRESULT(Result.URI_ERROR.ToString(), Result.URI_ERROR);
        public static JWTHRESULT CTX_NULL = new JWTHRESULT(Result.CTX_NULL.ToString(), Result.CTX_NULL);
        public static JWTHRESULT INVALID_PROTECTED_DATA = new JWTHRESULT(Result.INVALID_PROTECTED_DATA.ToString(), Result.INVALID_PROTECTED_DATA);
        public static JWTHRESULT SECRETSTORE_ERROR = new JWTHRESULT(Result.SECRETSTORE_ERROR.ToString(), Result.SECRETSTORE_ERROR);
        public static JWTHRESULT KEYSTORE_ERROR = new JWTHRESULT(Result.KEYSTORE_ERROR.ToString(), Result.KEYSTORE_ERROR);
        public static JWTHRESULT TRUSTSTORE_ERROR = new JWTHRESULT(Result.TRUSTSTORE_ERROR.ToString(), Result.TRUSTSTORE_ERROR);
        public static JWTHRESULT MK_ERROR = new JWTHRESULT(Result.MK_ERROR.ToString(), Result.MK_ERROR);
        public static JWTHRESULT KCV_ERROR = new JWTHRESULT(Result.KCV_ERROR.ToString(), Result.KCV_ERROR);
        public static JWTHRESULT MK_KCV_MISMATCH = new JWTHRESULT(Result.MK_KCV_MISMATCH.ToString(), Result.MK_KCV_MISMATCH);
        public static JWTHRESULT INVALID_KEY_ID = new JWTHRESULT(Result.INVALID_KEY_ID.ToString(), Result.INVALID_KEY_ID);
        public static JWTHRESULT KEY_NOT_FOUND = new JWTHRESULT(Result.KEY_NOT_FOUND.ToString(), Result.KEY_NOT_FOUND);
        public static JWTHRESULT KEY_ERROR = new JWTHRESULT(Result.KEY_ERROR.ToString(), Result.KEY_ERROR);
        public static JWTHRESULT CERTIFICATE_NOT_FOUND = new JWTHRESULT(Result.CERTIFICATE_NOT_FOUND.ToString(), Result.CERTIFICATE_NOT_FOUND);
        public static JWTHRESULT CERTIFICATE_ERROR = new JWTHRESULT(Result.CERTIFICATE_ERROR.ToString(), Result.CERTIFICATE_ERROR);
        public static JWTHRESULT CERTIFICATE_CHAIN_EMPTY = new JWTHRESULT(Result.CERTIFICATE_CHAIN_EMPTY.ToString(), Result.CERTIFICATE_CHAIN_EMPTY);
        public static JWTHRESULT ENCRYPTION_ERROR = new JWTHRESULT(Result.ENCRYPTION_ERROR.ToString(), Result.ENCRYPTION_ERROR);
        public static JWTHRESULT SIGNING_ERROR = new JWTHRESULT(Result.SIGNING_ERROR.ToString(), Result.SIGNING_ERROR);
        public static JWTHRESULT DERIVATION_ERROR = new JWTHRESULT(Result.DERIVATION_ERROR.ToString(), Result.DERIVATION_ERROR);
        public static JWTHRESULT JWT_FORMAT_INVALID = new JWTHRESULT(Result.JWT_FORMAT_INVALID.ToString(), Result.JWT_FORMAT_INVALID);
        public static JWTHRESULT JWT_VERIFICATION_ERROR = new JWTHRESULT(Result.JWT_VERIFICATION_ERROR.ToString(), Result.JWT_VERIFICATION_ERROR);
        public static JWTHRESULT JWT_MISSING_CLAIMS = new JWTHRESULT(Result.JWT_MISSING_CLAIMS.ToString(), Result.JWT_MISSING_CLAIMS);
        public static JWTHRESULT JWT_INVALID_CLAIM = new JWTHRESULT(Result.JWT_INVALID_CLAIM.ToString(), Result.JWT_INVALID_CLAIM);
        public static JWTHRESULT JWT_VALIDATION_ERROR = new JWTHRESULT(Result.JWT_VALIDATION_ERROR.ToString(), Result.JWT_VALIDATION_ERROR);
        public static JWTHRESULT EXPIRED_JWT_EXCEPTION = new JWTHRESULT(Result.EXPIRED_JWT_EXCEPTION.ToString(), Result.EXPIRED_JWT_EXCEPTION);
        public static JWTHRESULT JWT_BEFORE_USE_EXCEPTION = new JWTHRESULT(Result.JWT_BEFORE_USE_EXCEPTION.ToString(), Result.JWT_BEFORE_USE_EXCEPTION);

        private int hResult;
        private string message;
        private string name;

        public JWTHRESULT(string message, Result result)
        {
            // The enum is cast to ushort to get its ordinal, which is passed to buildHResult along
            // with FACILITY and true. The int it returns is what ErrorCode later hands back
            // unchanged.
            hResult = buildHResult(FACILITY, (ushort)result, true);
            this.message = message;
            // Name and message both hold the string the caller passed, which for the static
            // instances is the enum member's name.
            this.name = message;
        }

        public override int ErrorCode
        {
            get
            {
                return hResult;
            }
        }

        public override int Facility
        {
            get
            {
                // The ushort constant is widened to int. It is the same value given to
                // buildHResult for every instance, whatever its Result.
                return FACILITY;
            }
        }

        public override string Name
        {
            get
            {
                return name;
            }
        }
    }
}
