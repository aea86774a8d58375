/*
 * Pairs a pass/fail flag with an optional message, which default to false and null.
 */
namespace RalraLio.core {
    using System;

    public class ValidateResult {
        public bool isValid;
        public String message;
        public ValidateResult(bool valid = false, String msg = null) {
            this.isValid = valid;
            this.message = msg;
        }
    }
}
