-- Connection.GetSysId(n) 所用的ID分配：sys_id 保存下一个可用ID和最后一个可用ID
CREATE TABLE sys_id (next_id BIGINT NOT NULL, last_id BIGINT NOT NULL);
INSERT INTO sys_id (next_id, last_id) VALUES (1, 2147483647);
GO
-- 分配 @num 个连续ID，返回第一个（start_id）；剩余不足 @num 个时不返回行
-- 先更新一次以锁定该行，使同时调用的两个连接不会分到相同的ID
CREATE PROCEDURE get_sysid @num int AS
BEGIN TRANSACTION;
UPDATE sys_id SET last_id = last_id;
SELECT next_id AS start_id FROM sys_id WHERE next_id + @num - 1 <= last_id;
UPDATE sys_id SET next_id = next_id + @num WHERE next_id + @num - 1 <= last_id;
COMMIT TRANSACTION;
GO
