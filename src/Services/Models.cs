namespace ValtaLin.Services;

/// <summary>Food item with calorie and macronutrient values and an optional serving unit.</summary>
public record Food(string Name, double Kcal, double P, double C, double F, string? Unit = null, double UnitGrams = 100);

/// <summary>نتيجة حساب النظام الغذائي.</summary>
public record PlanResult(double Bmr, double Tdee, double Calories, double Protein, double Carbs, double Fat, string Text);
