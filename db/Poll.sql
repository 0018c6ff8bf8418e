-- The poll database (MariaDB): its tables and the stored procedures that src/DAL/PollService.cs calls.
CREATE TABLE IF NOT EXISTS Poll (
  id INT AUTO_INCREMENT PRIMARY KEY,
  Question VARCHAR(100) NOT NULL,
  Option1 VARCHAR(50) NOT NULL,
  Option2 VARCHAR(50) NOT NULL,
  Option3 VARCHAR(50) NOT NULL,
  Option4 VARCHAR(50) NOT NULL,
  DateAdded DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

-- One vote a user a poll.
CREATE TABLE IF NOT EXISTS Vote (
  PollId INT NOT NULL,
  UserId VARCHAR(100) NOT NULL,
  SelectedOption INT NOT NULL,
  PRIMARY KEY (PollId, UserId),
  FOREIGN KEY (PollId) REFERENCES Poll (id)
);

DELIMITER //

CREATE OR REPLACE PROCEDURE GetListOfPolls()
  SELECT id, Question, Option1, Option2, Option3, Option4, DateAdded FROM Poll ORDER BY id //

CREATE OR REPLACE PROCEDURE GetLatestPoll()
  SELECT id, Question, Option1, Option2, Option3, Option4, DateAdded FROM Poll ORDER BY id DESC LIMIT 1 //

CREATE OR REPLACE PROCEDURE GetPollById(IN Id INT)
  SELECT p.id, p.Question, p.Option1, p.Option2, p.Option3, p.Option4, p.DateAdded FROM Poll p WHERE p.id = Id //

CREATE OR REPLACE PROCEDURE InsertPoll(IN Question VARCHAR(100), IN Option1 VARCHAR(50), IN Option2 VARCHAR(50),
                                       IN Option3 VARCHAR(50), IN Option4 VARCHAR(50), OUT Id INT)
BEGIN
  INSERT INTO Poll (Question, Option1, Option2, Option3, Option4) VALUES (Question, Option1, Option2, Option3, Option4);
  SET Id = LAST_INSERT_ID();
END //

CREATE OR REPLACE PROCEDURE CastVoteByPollId(IN UserId VARCHAR(100), IN PollId INT, IN SelectedOption INT,
                                             OUT Result VARCHAR(30))
BEGIN
  IF EXISTS (SELECT 1 FROM Vote v WHERE v.PollId = PollId AND v.UserId = UserId) THEN
    SET Result = 'You have already voted';
  ELSE
    INSERT INTO Vote (PollId, UserId, SelectedOption) VALUES (PollId, UserId, SelectedOption);
    SET Result = 'Thank you for voting';
  END IF;
END //

CREATE OR REPLACE PROCEDURE CastMyVote(IN UserId VARCHAR(100), IN SelectedOption INT, OUT Result VARCHAR(30))
BEGIN
  DECLARE LatestId INT;
  SELECT MAX(id) INTO LatestId FROM Poll;
  CALL CastVoteByPollId(UserId, LatestId, SelectedOption, Result);
END //

CREATE OR REPLACE PROCEDURE GetPollResultById(IN PollId INT)
  SELECT COUNT(IF(v.SelectedOption = 1, 1, NULL)) AS Option1, COUNT(IF(v.SelectedOption = 2, 1, NULL)) AS Option2,
         COUNT(IF(v.SelectedOption = 3, 1, NULL)) AS Option3, COUNT(IF(v.SelectedOption = 4, 1, NULL)) AS Option4
  FROM Vote v WHERE v.PollId = PollId //

CREATE OR REPLACE PROCEDURE GetAllPollResults()
  SELECT p.id, COUNT(IF(v.SelectedOption = 1, 1, NULL)) AS Option1, COUNT(IF(v.SelectedOption = 2, 1, NULL)) AS Option2,
         COUNT(IF(v.SelectedOption = 3, 1, NULL)) AS Option3, COUNT(IF(v.SelectedOption = 4, 1, NULL)) AS Option4
  FROM Poll p LEFT JOIN Vote v ON v.PollId = p.id GROUP BY p.id ORDER BY p.id //

DELIMITER ;
