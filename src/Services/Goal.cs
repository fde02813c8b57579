/*
 * Declares two enumerations: Goal with four values and Tier with three.
 */
namespace ValtaLin.Services;

public enum Goal { Lose, Maintain, Gain, Cut }
public enum Tier  { Economy, Medium, Premium }
