using System.Collections.Concurrent;
using DalneTec.Devices.Api.Level2;

namespace DalneTec.Tags
{
    /// <summary>
    /// The values of the tags that devices publish, by tag id.
    /// </summary>
    public class TagStore
    {
        private readonly ConcurrentDictionary<TagId, object> _tags = new ConcurrentDictionary<TagId, object>();

        public void RegisterTag(TagId tagId)
        {
            _tags.TryAdd(tagId, null);
        }

        public void UpdateTag(TagId tagId, object value)
        {
            _tags[tagId] = value;
        }

        /// <summary>
        /// The tag's value; the type's default while the tag has none, and KeyNotFoundException for a tag that
        /// was never registered or written.
        /// </summary>
        public T ReadTagValue<T>(TagId tagId)
        {
            var value = _tags[tagId];
            return value == null ? default : (T)value;
        }
    }
}
