/*
 * Represents the cancel-fragments control message, whose only content after the common header is
 * one fixed header holding a correlation id. A message is either read from a ByteBuffer, taking
 * the id from the first fixed header, or built from an id string that is stored both in
 * CorrelationId and as the sole fixed header. Its type predicates all answer false except
 * IsCancelFragments.
 */
using System;
using System.Collections.Generic;
using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Enums;
using EvteNex.DiffusionCore.Buffering.Service;

namespace EvteNex.DiffusionCore.Messaging {
    /// <summary>
    ///  CancelFragmentedMessage
    /// 
    /// +--------------------------+ 28
    /// | Common Message Header    | 13 
    /// +--------------------------+
    /// | Correlation Id           | var
    /// +--------------------------+
    /// 
    ///  Control - CancelFragmentMessage = 48,
    /// </summary>
    [Obsolete("This type will be removed in future versions. There is no replacement available.")]
    public class CancelFragmentedMessage : ControlMessage {

        public string CorrelationId { get; set; }

        public CancelFragmentedMessage(ByteBuffer buffer)
            : base(DiffusionMessageType.CancelFragmented, buffer) {
            // Relies on FixedHeaders already holding at least one entry once the base constructor
            // has run with the buffer; an empty list would make index 0 throw.
            CorrelationId = FixedHeaders[0];
        }

        public CancelFragmentedMessage(string correlationId)
            : base(DiffusionMessageType.CancelFragmented) {
            CorrelationId = correlationId;
            // The one-element array keeps the stored headers consistent with
            // GetNumberOfFixedHeaders, which reports exactly 1.
            SetFixedHeaders(new[] { CorrelationId });
        }

        protected override void ApplyFixedHeaders(List<String> headers, IMessageHeaderTransformer headerTransformer) {
            // Takes the id from FixedHeaders, not from the headers argument, and does not use the
            // transformer.
            CorrelationId = FixedHeaders[0];
        }

        protected override int GetNumberOfFixedHeaders() {
            return 1;
        }

        public override bool IsServerPingMessage() {
            return false;
        }

        public override bool IsCredentialsRejectedMessage() {
            return false;
        }

        public override bool IsCredentialsMessage() {
            return false;
        }

        public override bool IsClientTopicMessage() {
            return false;
        }

        public override bool IsPingMessage() {
            return false;
        }

        public override bool IsAbortNotification() {
            return false;
        }

        public override bool IsAckMessage() {
            return false;
        }

        public override bool IsFetchRequest() {
            return false;
        }

        public override bool IsTopicStatus() {
            return false;
        }

        public override bool IsCancelFragments() {
            // This is the only predicate in this class that returns true, which marks the message
            // as a cancel-fragments request.
            return true;
        }

        public override int Capacity() {
            // Calling Capacity on this message throws NotImplementedException.
            throw new NotImplementedException();
        }
    }
}
