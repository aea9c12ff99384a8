/*
 * The leaderboard's data record: LeaderboardData makes one when it is created and keeps it in its data
 * field; nothing reads from it.
 */
public class Data
{
}
