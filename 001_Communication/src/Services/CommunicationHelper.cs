/*
 * Builds the DataValue that carries an exception: type string, name "Exception" from
 * typeof(Exception).Name, and the exception's message as the value; the exception type and stack
 * trace are not kept.
 */
using System;
using Communication;

namespace Communication.Services {

    static class CommunicationHelper {
        internal static DataValue CreateExceptionDataValue(Exception exception) {
            if (exception == null) throw new ArgumentNullException("exception");

            DataValue result = new DataValue(typeof(string), typeof(Exception).Name, exception.Message);

            return result;
        }
    }
}
