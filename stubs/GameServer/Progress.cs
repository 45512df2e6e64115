// Stand-in for the game's server: talents, achievements and titles, the daily login reward and the daily quests.
using Priviria.V1;

namespace Selbevan.GameServer
{
    public sealed partial class World
    {
        const long TalentRespecCost = 100;

        /// <summary>The talent and title intents; false for any other.</summary>
        bool HandleProgress(Pilot pilot, ClientMessage message)
        {
            switch (message.PayloadCase)
            {
                case ClientMessage.PayloadOneofCase.SetActiveTitle:
                    string title = message.SetActiveTitle.TitleId;
                    string reason = title.Length > 0 && !pilot.State.UnlockedTitleIds.Contains(title) ? "title_locked" : "";
                    if (reason.Length == 0) pilot.State.ActiveTitleId = title;
                    pilot.Dirty = true;
                    Answer(pilot, new ServerMessage { SetActiveTitleResult = new SetActiveTitleResult { Reason = reason } });
                    return true;
                case ClientMessage.PayloadOneofCase.ShopAction when message.ShopAction.Kind == ShopActionKind.SpendTalent
                        || message.ShopAction.Kind == ShopActionKind.RespecTalents:
                    var result = new ShopResult { Kind = message.ShopAction.Kind, Currency = Currency.Money };
                    result.Reason = Talent(pilot, message.ShopAction, result);
                    pilot.Dirty = true;
                    Answer(pilot, new ServerMessage { ShopResult = result });
                    return true;
            }
            return false;
        }

        /// <summary>The talent points: earned by level from the catalogue's first point level, less those spent.</summary>
        void Talents(PlayerState state)
        {
            int levels = state.Level - Catalogue.TalentFirstPointLevel + 1;
            state.TalentPointsTotal = Math.Max(0, levels) * Catalogue.TalentPointsPerLevel;
            int spent = state.Talents.Sum(t => t.Rank * Math.Max(1, TalentDef(t.TalentId)?.CostPerRank ?? 1));
            state.TalentPointsFree = Math.Max(0, state.TalentPointsTotal - spent);
            state.TalentRespecCost = TalentRespecCost;
        }

        TalentInfo TalentDef(string id) => Catalogue.Talents.FirstOrDefault(t => t.Id == id);

        static int RankOf(PlayerState state, string talentId) => state.Talents.FirstOrDefault(t => t.TalentId == talentId)?.Rank ?? 0;

        string Talent(Pilot pilot, ShopAction action, ShopResult result)
        {
            PlayerState state = pilot.State;
            Talents(state);
            if (action.Kind == ShopActionKind.RespecTalents)
            {
                if (state.Talents.Count == 0) return "nothing_to_reset";
                return Pay(state, result, TalentRespecCost, () => state.Talents.Clear());
            }
            TalentInfo talent = TalentDef(action.TalentId);
            if (talent == null) return "unknown_item";
            int rank = RankOf(state, talent.Id);
            if (rank >= talent.MaxRank) return "talent_maxed";
            if (talent.Requires.Any(r => RankOf(state, r) < (TalentDef(r)?.MaxRank ?? 0))) return "talent_locked";
            if (state.TalentPointsFree < Math.Max(1, talent.CostPerRank)) return "no_talent_points";
            TalentRank held = state.Talents.FirstOrDefault(t => t.TalentId == talent.Id);
            if (held == null) state.Talents.Add(held = new TalentRank { TalentId = talent.Id });
            held.Rank++;
            return "";
        }

        /// <summary>Count toward the achievements of this kind; each stage reached pays and may unlock a title.</summary>
        void Achieve(Pilot pilot, AchievementConditionKind kind, string target, long amount)
        {
            PlayerState state = pilot.State;
            foreach (AchievementInfo achievement in Catalogue.Achievements)
            {
                if (achievement.ConditionKind != kind || (achievement.ConditionTarget.Length > 0 && achievement.ConditionTarget != target)) continue;
                AchievementProgressInfo progress = state.AchievementProgress.FirstOrDefault(a => a.AchievementId == achievement.Id);
                if (progress == null) state.AchievementProgress.Add(progress = new AchievementProgressInfo { AchievementId = achievement.Id });
                progress.Count += amount;
                while (progress.StagesCompleted < achievement.Stages.Count && progress.Count >= achievement.Stages[progress.StagesCompleted].Count)
                {
                    AchievementStageInfo stage = achievement.Stages[progress.StagesCompleted++];
                    Reward(pilot, stage.RewardMoney, stage.RewardXp);
                    if (stage.RewardTitleId.Length > 0 && !state.UnlockedTitleIds.Contains(stage.RewardTitleId))
                        state.UnlockedTitleIds.Add(stage.RewardTitleId);
                }
                pilot.Dirty = true;
            }
        }

        /// <summary>A sector entered (joining, a portal, a respawn): its achievements, the social states and the world event.</summary>
        void Entered(Pilot pilot)
        {
            Achieve(pilot, AchievementConditionKind.EnterSector, pilot.Sector.Id, 1);
            if (pilot.Link != null) SendSocial(pilot);
            SendEvent(pilot);
        }

        /// <summary>A login: the first of a day adds to the streak (or starts it again after a day missed) and pays the
        /// streak's stage of the login ladder; then the daily status.</summary>
        void Login(Pilot pilot)
        {
            DateTime today = DateTime.UtcNow.Date;
            pilot.RewardedToday = pilot.LoginDay != today;
            if (pilot.RewardedToday)
            {
                pilot.Streak = pilot.LoginDay == today.AddDays(-1) ? pilot.Streak + 1 : 1;
                pilot.LoginDay = today;
                DailyLoginStageInfo stage = LoginStage(pilot.Streak);
                if (stage != null)
                {
                    Reward(pilot, stage.RewardMoney, stage.RewardXp);
                    pilot.State.PremiumCurrency += stage.RewardPremium;
                }
            }
            SendDaily(pilot);
        }

        /// <summary>The ladder's stage a streak has reached: the last whose day it has come to.</summary>
        DailyLoginStageInfo LoginStage(int streak) => Catalogue.DailyLogin.LastOrDefault(s => s.Day <= streak);

        /// <summary>Today's daily quests: the pool's next <c>daily_pool_size</c> quests, turning by one set a day.</summary>
        List<string> DailyQuests()
        {
            List<QuestInfo> pool = Catalogue.Quests.Where(q => q.DailyPool).ToList();
            int count = Math.Min(Catalogue.DailyPoolSize, pool.Count), day = (int)(DateTime.UtcNow.Date - DateTime.UnixEpoch).TotalDays;
            return Enumerable.Range(0, count).Select(i => pool[(day * count + i) % pool.Count].Id).ToList();
        }

        /// <summary>The streak, today's reward, today's quests, those done today and the goal counts.</summary>
        void SendDaily(Pilot pilot)
        {
            DailyLoginStageInfo stage = LoginStage(pilot.Streak);
            List<string> quests = DailyQuests();
            List<string> done = quests.Where(q => pilot.DailyDone.GetValueOrDefault(q) == DateTime.UtcNow.Date).ToList();
            var status = new DailyStatus
            {
                StreakApplicable = true, Streak = pilot.Streak, RewardedToday = pilot.RewardedToday,
                RewardMoney = stage?.RewardMoney ?? 0, RewardXp = stage?.RewardXp ?? 0, RewardPremium = stage?.RewardPremium ?? 0,
                GoalsTotalToday = quests.Count, GoalsCompletedToday = done.Count,
            };
            status.DailyQuestIds.AddRange(quests);
            status.CompletedDailyQuestIds.AddRange(done);
            pilot.Link?.Send(new ServerMessage { DailyStatus = status });
        }

        /// <summary>A daily quest completed counts for its day (it may be taken again on another); the status goes out again.</summary>
        void DailyQuestDone(Pilot pilot, QuestInfo quest)
        {
            if (!quest.DailyPool) return;
            pilot.QuestsDone.Remove(quest.Id);
            pilot.DailyDone[quest.Id] = DateTime.UtcNow.Date;
            SendDaily(pilot);
        }
    }
}
