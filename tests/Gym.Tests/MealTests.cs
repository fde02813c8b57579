/*
 * Checks MealPlanner's calorie and macro figures for a fixed case, SmartCoach's goal-specific
 * tips, the local AI path through an OllamaServer started in the test, the filters that reject
 * unusable AI replies, and the calorie floor with its coach override.
 */
using LocalApis;
using ValtaLin.Services;

namespace ValtaLin.Tests;

public class MealTests
{
    [Fact]
    public async Task PlanTipsAndLocalAiNotesForTheDocumentedCase()
    {
        // 30-year-old man, 80 kg, 180 cm: BMR 1780, and at activity 1.2 a need of 2136.
        var plan = MealPlanner.Build("عمر", true, 30, 80, 180, 1.2, Goal.Maintain, Tier.Economy);
        // For the Maintain goal the target calories equal the daily need unchanged.
        Assert.Equal((1780, 2136, 2136), ((int)plan.Bmr, (int)Math.Round(plan.Tdee), (int)Math.Round(plan.Calories)));
        Assert.Contains("السعرات اليومية: 2136 سعر   (الحرق الأساسي 1780 — الاحتياج 2136)", plan.Text);
        Assert.Contains($"بروتين {plan.Protein:0} جم  |  كارب {plan.Carbs:0} جم  |  دهون {plan.Fat:0} جم", plan.Text);

        var tips = SmartCoach.Tips(new SmartCoach.Profile(Goal.Maintain, Tier.Economy, true, 30, 80, 180, 20, 1.2));
        Assert.Equal(6, tips.Count);
        Assert.StartsWith("ثبات الوزن", tips[0]);
        Assert.Contains(tips, t => t.StartsWith("البيض والفول"));
        // The maintenance tips use neither bulking nor cutting wording.
        Assert.DoesNotContain(tips, t => t.Contains("التضخيم") || t.Contains("تنشف"));

        using (new OllamaServer(["llama3.2:3b", MealPlanner.AiModel]))
        {
            Assert.True(await MealPlanner.AiAvailableAsync());
            // The server lists llama3.2:3b first, yet MealPlanner.AiModel comes back first.
            Assert.Equal([MealPlanner.AiModel, "llama3.2:3b"], await MealPlanner.InstalledModelsAsync());
            var notes = await MealPlanner.AiNotesAsync(plan.Text, MealPlanner.GoalText(Goal.Maintain), null, CancellationToken.None);
            var lines = notes!.Split('\n');
            Assert.Equal(6, lines.Length);
            // Each line is numbered from 1 and names the goal, which the server takes from the
            // prompt built from plan.Text.
            Assert.All(lines, (l, i) => { Assert.StartsWith($"{i + 1}. ", l); Assert.Contains("ثبات الوزن", l); });
            Assert.Contains("2136", notes);
        }
        // Once the server is disposed its listener is closed, so the AI counts as unavailable.
        Assert.False(await MealPlanner.AiAvailableAsync());
    }

    [Fact]
    public void CleanAndLooksGoodRefuseUnusableReplies()
    {
        string[] arabic = ["اشرب مية كتير طول اليوم", "نام بدري كل يوم عشان جسمك يرتاح", "كل بروتين في كل وجبة من وجباتك", "امشي نص ساعة بعد الغدا كل يوم"];
        Assert.NotNull(MealPlanner.Clean(string.Join("\n", arabic)));
        // Replies in English or Chinese are refused even when well formed.
        Assert.Null(MealPlanner.Clean("1. Drink plenty of water every day\n2. Sleep eight hours at night\n3. Eat protein with every meal\n4. Walk after lunch daily"));
        Assert.Null(MealPlanner.Clean("1. 多喝水每天都要喝很多水\n2. 每天晚上睡八个小时\n3. 每顿饭都要吃蛋白质"));
        // Two lines are too few, and six copies of one line count as unusable.
        Assert.Null(MealPlanner.Clean(string.Join("\n", arabic.Take(2))));
        Assert.Null(MealPlanner.Clean(string.Join("\n", Enumerable.Repeat(arabic[0], 6))));
        Assert.False(MealPlanner.LooksGood(string.Join("\n", arabic) + "\n5. 多喝水"));
        // Every line opening with the same long phrase is judged a poor reply.
        Assert.False(MealPlanner.LooksGood(string.Join("\n", arabic.Select((a, i) => $"{i + 1}. اشرب مية كتير جداً {a}"))));
    }

    [Fact]
    public void BuildKeepsTheCalorieFloorAndTheCoachOverride()
    {
        // A small woman losing weight computes about 834 kcal, under the 1200 floor.
        Assert.Equal(1200, MealPlanner.Build("سارة", false, 60, 45, 150, 1.2, Goal.Lose, Tier.Medium).Calories);
        Assert.Equal(1000, MealPlanner.Build("سارة", false, 60, 45, 150, 1.2, Goal.Lose, Tier.Medium, overrideKcal: 1000).Calories);
        // The override of 1000 is taken as given, but 700 is lifted to 1200, so overrides have a
        // lower bound of their own above 700.
        Assert.Equal(1200, MealPlanner.Build("سارة", false, 60, 45, 150, 1.2, Goal.Lose, Tier.Medium, overrideKcal: 700).Calories);
    }
}
