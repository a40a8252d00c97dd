/*
 * Keeps every entity added through the base owner in SurveyEntities as well; ClearEntities empties
 * only that list.
 */
namespace Galmevo.EVLibrary.Import
{
    public class SmallEntityOwner : BaseEntityOwner
    {
        public override void AddEntity(BaseEntity entity, bool silent = false)
        {
            base.AddEntity(entity, silent);
            this.SurveyEntities.Add(entity);
        }

        public void ClearEntities()
        {
            this.SurveyEntities.Clear();
        }
    }
}
