/*
 * Serves poll data as a web service over SQL Server stored procedures, using PollServiceBO as the
 * exchange type. Each web method builds its own connection from the stored connection string and
 * names a stored procedure. It sets any typed parameters, reads rows or output values, and maps
 * them into PollServiceBO objects or plain values. A SqlException is rethrown as an
 * ApplicationException carrying its message, and the connection is closed in finally. The
 * connection string set by the constructor is the only state the methods share, so they can be
 * called in any order.
 */
using System;
using System.Data;
using System.Configuration;
using System.Web;
using System.Web.Services;
using System.Data.SqlClient;
using System.Collections.Generic;
using pollLogicalLayer.LogicalLayer.BL;

namespace pollLogicalLayer.LogicalLayer.DAL
{
    public class PollService : System.Web.Services.WebService
    {
        /// <summary>
        /// Set once by a constructor and read by every web method to open a fresh connection per
        /// call.
        /// </summary>
        private string connectionString;

        /// <summary>
        /// Class constructor
        /// </summary>
        public PollService()
        {
            // Used when the web service host creates the instance. If no "pollConnectionString"
            // entry exists, the indexer yields null and reading ConnectionString throws during
            // construction.
            connectionString = System.Web
                               .Configuration
                               .WebConfigurationManager
                               .ConnectionStrings["pollConnectionString"]
                               .ConnectionString;
        }

        /// <summary>
        /// Lets code outside the web host supply the connection string directly, for example to
        /// point at another database.
        /// </summary>
        public PollService(string connString)
        {
            connectionString = connString;
        }

        /// <summary>
        /// Get the list of available Polls
        /// </summary>
        [WebMethod]
        public List<PollServiceBO> GetListOfPolls()
        {
            // One connection and command per call; nothing is kept open between web method calls.
            SqlConnection myConnection = new SqlConnection(connectionString);
            SqlCommand myCommand = new SqlCommand("GetListOfPolls",
                                                  myConnection);

            // Mark the Command as a SPROC
            myCommand.CommandType = CommandType.StoredProcedure;

            List<PollServiceBO> allPollsList = new List<PollServiceBO>();

            try
            {
                myConnection.Open();

                // Rows come back in whatever order the GetListOfPolls procedure returns them, and
                // the list keeps that order.
                SqlDataReader myReader = myCommand.ExecuteReader();

                while (myReader.Read())
                {
                    // The columns are read by name and cast directly. A NULL in any of them makes
                    // the cast throw InvalidCastException, which the SqlException handler below
                    // does not catch.
                    PollServiceBO pollResult = new PollServiceBO
                    (
                        (int)myReader["id"],
                        (String)myReader["Question"],
                        (String)myReader["Option1"],
                        (String)myReader["Option2"],
                        (String)myReader["Option3"],
                        (String)myReader["Option4"],
                        (DateTime)myReader["DateAdded"]

                    );

                    allPollsList.Add(pollResult);

                }

                myReader.Close();

                // An empty result set returns an empty list, not null.
                return allPollsList;

            }
            catch (SqlException ex)
            {
                //Handle the Exception
                throw new ApplicationException("Data error:  " + ex.Message);
            }
            finally
            {
                // Close the connection
                myConnection.Close();
            }
        }

        /// <summary>
        /// Returns the latest poll from database
        /// </summary>
        [WebMethod]
        public PollServiceBO GetLatestPoll()
        {
            SqlConnection myConnection = new SqlConnection(connectionString);
            SqlCommand myCommand = new SqlCommand("GetLatestPoll",
                                                  myConnection);

            // Mark the Command as a SPROC
            myCommand.CommandType = CommandType.StoredProcedure;

            // Default object returned when the procedure yields no row, so callers get id 0 and
            // empty strings rather than null.
            PollServiceBO pollResult = new PollServiceBO();

            try
            {
                myConnection.Open();

                // SingleRow asks the provider for at most one row, so the loop normally runs once
                // at most. If more rows came back, the last one read would win.
                SqlDataReader myReader =
                    myCommand.ExecuteReader(CommandBehavior.SingleRow);

                while (myReader.Read())
                {
                    pollResult = new PollServiceBO
                    (
                        (int)myReader["id"],
                        (String)myReader["Question"],
                        (String)myReader["Option1"],
                        (String)myReader["Option2"],
                        (String)myReader["Option3"],
                        (String)myReader["Option4"],
                        (DateTime)myReader["DateAdded"]
                   );
                }

                myReader.Close();

                return pollResult;

            }
            catch (SqlException ex)
            {
                //Handle the Exception
                throw new ApplicationException("Data error:  " + ex.Message);
            }
            finally
            {
                // Close the connection
                myConnection.Close();
            }
        }

        [WebMethod]
        public string CastVoteByPollId(string UserId, // User Name of Page user              
                                               int PollId, // PollId for the Poll
                                               Int16 SelectedOption) // Option Voted
        {
            SqlConnection myConnection = new SqlConnection(connectionString);
            SqlCommand myCommand = new SqlCommand("CastVoteByPollId",
                                                      myConnection);

            // Mark the Command as a SPROC
            myCommand.CommandType = CommandType.StoredProcedure;

            // The declared sizes and types here must match the CastVoteByPollId procedure's
            // parameters. The Int16 option value is sent as an SQL int.
            myCommand.Parameters.Add(new SqlParameter("@UserId",
                                        SqlDbType.VarChar, 100));
            myCommand.Parameters.Add(new SqlParameter("@PollId",
                                                      SqlDbType.Int));
            myCommand.Parameters.Add(new SqlParameter("@SelectedOption",
                                                      SqlDbType.Int, 1));

            myCommand.Parameters.Add(new SqlParameter("@Result",
                                        SqlDbType.VarChar, 30));

            myCommand.Parameters["@UserId"].Value = UserId;
            myCommand.Parameters["@PollId"].Value = PollId;
            myCommand.Parameters["@SelectedOption"].Value = SelectedOption;

            // @Result is output-only. Its value is readable only after ExecuteNonQuery returns, so
            // the read must follow the execute.
            myCommand.Parameters["@Result"].Direction =
                ParameterDirection.Output;

            try
            {
                myConnection.Open();

                myCommand.ExecuteNonQuery();

                string Result;

                // If the procedure leaves @Result NULL, Value is DBNull and this cast throws
                // InvalidCastException rather than returning null.
                Result = (string)myCommand.Parameters["@Result"].Value;

                // return
                return Result;

            }
            catch (SqlException ex)
            {
                //Handle the Exception
                throw new ApplicationException("Data error:  " + ex.Message);
            }
            finally
            {
                // Close the connection
                myConnection.Close();
            }
        }

        /// <summary>
        /// Returns the four option tallies for one poll packed into a PollServiceBO. The option1 to
        /// option4 strings hold the first four columns of the result row instead of option text.
        /// </summary>
        [WebMethod]
        public PollServiceBO GetPollResultById(int PollId)
        {

            SqlConnection myConnection = new SqlConnection(connectionString);
            SqlCommand myCommand = new SqlCommand("GetPollResultById",
                                                      myConnection);

            // Mark the Command as a SPROC
            myCommand.CommandType = CommandType.StoredProcedure;

            myCommand.Parameters.Add(new SqlParameter("@PollId",
                                                     SqlDbType.Int));


            myCommand.Parameters["@PollId"].Value = PollId;

            // With no matching row, the caller gets the default object, with id 0 rather than the
            // requested PollId.
            PollServiceBO pollResult = new PollServiceBO();

            try
            {
                myConnection.Open();

                SqlDataReader myReader =
                  myCommand.ExecuteReader(CommandBehavior.SingleRow);

                // Columns are read by position 0 to 3, so the procedure's column order decides
                // which option gets which value. ToString turns a NULL column into an empty
                // string. The question is set to "-" and the date to the current time, since the
                // result row carries neither.
                while (myReader.Read())
                {
                    // Poll Id
                    pollResult = new PollServiceBO
                    (
                        PollId,
                        "-",
                        myReader[0].ToString(),
                        myReader[1].ToString(),
                        myReader[2].ToString(),
                        myReader[3].ToString(),
                        DateTime.Now
                );

                }

                myReader.Close();

                return pollResult;

            }
            catch (SqlException ex)
            {
                //Handle the Exception
                throw new ApplicationException("Data error:  " + ex.Message);
            }
            finally
            {
                // Close the connection
                myConnection.Close();
            }
        }

        /// <summary>
        /// Returns tally rows for all polls, using the same packing as GetPollResultById but with
        /// the poll id taken from the row.
        /// </summary>
        [WebMethod]
        public List<PollServiceBO> GetAllPollResults()
        {

            SqlConnection myConnection = new SqlConnection(connectionString);
            SqlCommand myCommand = new SqlCommand("GetAllPollResults",
                                                      myConnection);

            // Mark the Command as a SPROC
            myCommand.CommandType = CommandType.StoredProcedure;

            List<PollServiceBO> allPollsResult = new List<PollServiceBO>();

            try
            {
                myConnection.Open();

                SqlDataReader myReader = myCommand.ExecuteReader();

                // Column 0 must be a non-null int poll id, and columns 1 to 4 fill option1 to
                // option4. For example, a row (7, 3, 0, 5, 1) becomes id 7 with options "3", "0",
                // "5", "1".
                while (myReader.Read())
                {
                    // Poll Id
                    PollServiceBO pollResult = new PollServiceBO
                    (
                        (int)myReader[0],
                        "-",
                        myReader[1].ToString(),
                        myReader[2].ToString(),
                        myReader[3].ToString(),
                        myReader[4].ToString(),
                        DateTime.Now
                    );

                    allPollsResult.Add(pollResult);
                }

                myReader.Close();

                return allPollsResult;

            }
            catch (SqlException ex)
            {
                //Handle the Exception
                throw new ApplicationException("Data error:  " + ex.Message);
            }
            finally
            {
                // Close the connection
                myConnection.Close();
            }
        }

        /// <summary>
        /// Returns a poll based on the passed in Poll Id.
        /// </summary>
        [WebMethod]
        public PollServiceBO GetPollById(int PollId)
        {
            // Same mapping as GetLatestPoll, but filtered by the @Id parameter.
            SqlConnection myConnection = new SqlConnection(connectionString);
            SqlCommand myCommand = new SqlCommand("GetPollById",
                                                  myConnection);

            // Mark the Command as a SPROC
            myCommand.CommandType = CommandType.StoredProcedure;

            // Add Parameters to SPROC
            myCommand.Parameters.Add(new SqlParameter("@Id", SqlDbType.Int));

            myCommand.Parameters["@Id"].Value = PollId;

            // Returned unchanged when no poll has the given id, so callers must test for id 0
            // rather than null.
            PollServiceBO pollResult = new PollServiceBO();

            try
            {
                myConnection.Open();

                SqlDataReader myReader =
                    myCommand.ExecuteReader(CommandBehavior.SingleRow);

                // With SingleRow, at most one row is expected, and the last row read replaces the
                // default object.
                while (myReader.Read())
                {
                    pollResult = new PollServiceBO
                    (
                        (int)myReader["id"],
                        (String)myReader["Question"],
                        (String)myReader["Option1"],
                        (String)myReader["Option2"],
                        (String)myReader["Option3"],
                        (String)myReader["Option4"],
                        (DateTime)myReader["DateAdded"]
                    );
                }

                myReader.Close();

                return pollResult;

            }

            catch (SqlException ex)
            {
                //Handle the Exception
                throw new ApplicationException("Data error:  " + ex.Message);
            }
            finally
            {
                // Close the connection
                myConnection.Close();
            }
        }

        /// <summary>
        /// Adds a Poll and the associated poll options to the database.
        /// </summary>
        [WebMethod]
        public int AddPoll(string Question,
                                string option1,
                                string option2,
                                string option3,
                                string option4)
        {
            // Inserts a poll with its question and four options, and returns the new poll's id
            // from the procedure's @Id output parameter.
            SqlConnection myConnection = new SqlConnection(connectionString);

            SqlCommand myCommand = new SqlCommand("InsertPoll",
                                                     myConnection);

            // Mark the Command as a SPROC
            myCommand.CommandType = CommandType.StoredProcedure;

            // Add Parameters to SPROC
            myCommand.Parameters.Add(new SqlParameter("@Question",
                                     SqlDbType.VarChar, 100));

            // Values longer than the declared size, 50 for options and 100 for the question, are
            // handled by the provider and procedure, not checked here.
            myCommand.Parameters.Add(new SqlParameter("@Option1",
                                     SqlDbType.VarChar, 50));

            myCommand.Parameters.Add(new SqlParameter("@Option2",
                                     SqlDbType.VarChar, 50));

            myCommand.Parameters.Add(new SqlParameter("@Option3",
                                     SqlDbType.VarChar, 50));

            myCommand.Parameters.Add(new SqlParameter("@Option4",
                                     SqlDbType.VarChar, 50));

            myCommand.Parameters.Add(new SqlParameter("@Id",
                                                      SqlDbType.Int));

            myCommand.Parameters["@Question"].Value = Question;
            myCommand.Parameters["@Option1"].Value = option1;
            myCommand.Parameters["@Option2"].Value = option2;
            myCommand.Parameters["@Option3"].Value = option3;
            myCommand.Parameters["@Option4"].Value = option4;

            // @Id is output-only; its value exists only after ExecuteNonQuery has run.
            myCommand.Parameters["@Id"].Direction = ParameterDirection.Output;

            try
            {
                myConnection.Open();
                myCommand.ExecuteNonQuery();
                // If the procedure does not set @Id, Value is DBNull and the int cast throws
                // InvalidCastException, which is not turned into an ApplicationException.
                int PollId = (int)myCommand.Parameters["@Id"].Value;

                return PollId;
            }
            catch (SqlException ex)
            {
                //Handle the Exception
                throw new ApplicationException("Data error:  " + ex.Message);
            }
            finally
            {
                // Close the connection
                myConnection.Close();
            }
        }

        [WebMethod]
        public string CastMyVote(string UserId, // User Name of Page user              
                                               Int16 SelectedOption) // Option Voted
        {
            SqlConnection myConnection = new SqlConnection(connectionString);
            SqlCommand myCommand = new SqlCommand("CastMyVote",
                                                      myConnection);

            // Mark the Command as a SPROC
            myCommand.CommandType = CommandType.StoredProcedure;

            // Matches CastVoteByPollId's parameters except that @PollId is absent, so the two
            // procedures must keep these names and sizes in step with this code.
            myCommand.Parameters.Add(new SqlParameter("@UserId",
                                        SqlDbType.VarChar, 100));
            myCommand.Parameters.Add(new SqlParameter("@SelectedOption",
                                                      SqlDbType.Int, 1));

            myCommand.Parameters.Add(new SqlParameter("@Result",
                                        SqlDbType.VarChar, 30));

            myCommand.Parameters["@UserId"].Value = UserId;
            myCommand.Parameters["@SelectedOption"].Value = SelectedOption;

            myCommand.Parameters["@Result"].Direction =
                ParameterDirection.Output;

            try
            {
                myConnection.Open();

                myCommand.ExecuteNonQuery();

                string Result;

                // Read after execution, as in CastVoteByPollId. A NULL result makes this cast
                // throw instead of returning null.
                Result = (string)myCommand.Parameters["@Result"].Value;

                // return
                return Result;

            }
            catch (SqlException ex)
            {
                //Handle the Exception
                throw new ApplicationException("Data error:  " + ex.Message);
            }
            finally
            {
                // Close the connection
                myConnection.Close();
            }
        }
    }
}
