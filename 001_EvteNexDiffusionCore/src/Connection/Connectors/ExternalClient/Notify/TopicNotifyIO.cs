/*
 * Turns the record-based payloads of topic notification messages into topic definitions and
 * property maps, and holds the single-letter codes that tell notification kinds and commands
 * apart. An add notification is read as up to three records in order: a topic type code,
 * alternating property key and value fields, and a metadata reference. That reference is either
 * empty, a name looked up in a cache the caller owns, or a name plus XML that is decoded and
 * stored in that cache. A name-only reference therefore resolves only if an earlier add on the
 * same cache carried the XML. An update notification holds just one record of key and value pairs.
 * Both parsers rewind the message first and report bad content with DiffusionAPIException.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using EvteNex.DiffusionCore.Exceptions;
using EvteNex.DiffusionCore.Messaging;
using EvteNex.DiffusionCore.Messaging.Data.metadata;
using EvteNex.DiffusionCore.Messaging.Topic;

namespace EvteNex.DiffusionCore.Connection.Connectors.ExternalClient.Notify
{
    /// <summary>
    /// IO operations for the Notify topic.
    /// </summary>
    public static class TopicNotifyIO
    {
        /// <summary>
        /// Add topic notification type.
        /// </summary>
        public const string AddNotificationType = "A";


        /// <summary>
        /// Remove topic notification type.
        /// </summary>
        public const string RemoveNotificationType = "D";


        /// <summary>
        /// Update topic notification type.
        /// </summary>
        public const string UpdateNotificationType = "U";


        /// <summary>
        /// Select command.
        /// </summary>
        public const string SelectCommand = "S";


        /// <summary>
        /// Notification level command.
        /// </summary>
        public const string LevelCommand = "L";


        /// <summary>
        /// Parse an add notification.
        /// </summary>
        /// <param name="message">Add notification message</param>
        /// <param name="metadataCache">Metadata cached</param>
        /// <returns>Topic definition.</returns>
        public static TopicDefinition ParseAddNotification(ITopicMessage message,
                                                           ConcurrentDictionary<string, IMNode> metadataCache)
        {
            // Rewind so the records are read from the start, whatever reads were made on this
            // message before.
            message.Rewind();

            // The first record is required, and its field 0 holds the topic data type code.
            Record rDataType = message.NextRecord();
            if (rDataType == null)
            {
                throw new DiffusionAPIException("Message has no records.");
            }

            string dataType = rDataType.GetField(0);

            TopicDataType theType = null;

            // A lookup that throws is only logged, so it falls through to the null check below; a
            // throwing lookup and an unknown code both end in the same exception.
            try
            {
                theType = TopicDataType.GetByTypeCode(dataType);
            }
            catch (Exception e)
            {
                Logging.LogService.Error("Unable to determine type: " + e.Message);
            }

            if (theType == null)
            {
                throw new DiffusionAPIException("Unrecognised topic type: " + dataType);
            }

            // Properties
            var properties = new Dictionary<TopicProperty, object>();
            
            // String metadata
            IMNode metadata = null;

            // The second record is optional; when it is missing, the definition gets an empty
            // property map.
            Record rProperties = message.NextRecord();
            if (rProperties != null)
            {
                // Fields alternate key then value, so each loop pass uses two fields. For example,
                // fields [k1, v1, k2, v2] give two properties, k1 mapped to v1 and k2 mapped to
                // v2.
                var fieldEnumerator = rProperties.GetFields().GetEnumerator();

                while (fieldEnumerator.MoveNext())
                {
                    string key = fieldEnumerator.Current;

                    string value;

                    try
                    {
                        fieldEnumerator.MoveNext();
                        value = fieldEnumerator.Current;
                    }
                    catch (Exception)
                    {
                        throw new DiffusionAPIException(string.Format("Property key '{0}' has no value.", key));
                    }

                    // Each key must map to a known TopicProperty; an unknown key ends the whole
                    // parse instead of being skipped.
                    TopicProperty prop = TopicProperty.FromKey(key);

                    if (prop == null)
                    {
                        throw new DiffusionAPIException(string.Format("'{0}' is not a valid topic property key.", key));
                    }

                    // Dictionary.Add throws if the same property key appears twice in the record.
                    properties.Add(prop, value);
                }
            }

            // Metadata Reference
            Record rMetadataReference = message.NextRecord();
            // A missing or empty third record leaves the metadata null.
            if (rMetadataReference != null && rMetadataReference.Size() > 0)
            {
                // N: empty
                // R: name
                // X: name, xml

                string metadataReferenceType = rMetadataReference.GetField(0);

                if (metadataReferenceType != null)
                {
                    MetadataType entryType = MetadataType.FromCode(metadataReferenceType);

                    switch (entryType.Code)
                    {
                        case "N":
                            // Nothing to do.
                            break;

                        // An R entry with no name field leaves the metadata null without an error;
                        // a name missing from the cache throws.
                        case "R":

                            if (rMetadataReference.Size() > 1)
                            {
                                string metaName = rMetadataReference.GetField(1);

                                if (!metadataCache.TryGetValue(metaName, out metadata))
                                {
                                    throw new DiffusionAPIException("Reference type has no name.");
                                }
                            }
                            break;

                        // An X entry needs both a name and XML, so fewer than three fields is an
                        // error.
                        case "X":
                            if (rMetadataReference.Size() > 2)
                            {
                                string metaName = rMetadataReference.GetField(1);
                                metadata = MetadataFactory.DecodeFromXml(rMetadataReference.GetField(2));
                                // The decoded metadata is stored under its name, replacing any
                                // entry of that name, so later R references can resolve it.
                                metadataCache[metaName] = metadata;
                            }
                            else
                            {
                                throw new DiffusionAPIException("XML type does not have name and xml.");
                            }
                            break;

                        default:
                            throw new DiffusionAPIException(String.Format("Unrecognised metadata type: {0}.",
                                                                          metadataReferenceType));
                    }
                }
            }

            return new TopicDefinition(theType, properties, metadata);
        }


        /// <summary>
        /// Parse an update notification.
        /// </summary>
        /// <param name="message">Update notification message</param>
        /// <returns>Changed properties</returns>
        public static Dictionary<TopicProperty, object> ParseUpdateNotification(ITopicMessage message)
        {
            message.Rewind();

            // Properties
            var properties = new Dictionary<TopicProperty, object>();

            // There is no record order to follow here: the only record is the property list, and a
            // message with no records gives an empty map.
            Record info = message.NextRecord();
            if (info != null)
            {
                var fieldEnumerator = info.GetFields().GetEnumerator();

                while (fieldEnumerator.MoveNext())
                {
                    string key = fieldEnumerator.Current;

                    string value;

                    try
                    {
                        fieldEnumerator.MoveNext();
                        value = fieldEnumerator.Current;
                    }
                    catch (Exception)
                    {
                        throw new DiffusionAPIException(string.Format("Property key '{0}' has no value.", key));
                    }

                    // The same rules as the add parser apply: an unknown key throws, and a
                    // repeated key makes Dictionary.Add throw.
                    TopicProperty prop = TopicProperty.FromKey(key);

                    if (prop == null)
                    {
                        throw new DiffusionAPIException(string.Format("'{0}' is not a valid topic property key.", key));
                    }

                    properties.Add(prop, value);
                }
            }

            return properties;
        }
    }
}
