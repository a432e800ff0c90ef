using DalneTec.Devices.Api.Level2;

namespace DalneTec.Tags
{
    /// <summary>
    /// Creates and updates tags in the host's tag store on behalf of devices.
    /// </summary>
    public class TagCreator
    {
        private readonly TagStore _tagStore;

        public TagCreator(TagStore tagStore)
        {
            _tagStore = tagStore;
        }

        public void CreateTag(TagId tagId)
        {
            _tagStore.RegisterTag(tagId);
        }

        public void UpdateTag(TagId tagId, object value)
        {
            _tagStore.UpdateTag(tagId, value);
        }
    }
}
