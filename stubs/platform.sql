-- Stand-in for the platform's own tables, which can't be had here: bill numbering, depots,
-- the style price list and the bill log, as the stand-in in stubs/ reads and writes them.
CREATE TABLE IF NOT EXISTS sys_formbill (
  form_id INT NOT NULL PRIMARY KEY,
  prefix VARCHAR(10) NOT NULL,
  seq INT NOT NULL DEFAULT 0
);
INSERT IGNORE INTO sys_formbill (form_id, prefix) VALUES
  (1021001, 'PH'), (1021002, 'PF'), (1022001, 'DT'), (1022002, 'KT'),
  (1022003, 'DB'), (1022005, 'KB'), (1023001, 'TS');

CREATE TABLE IF NOT EXISTS sys_formbillno (
  code VARCHAR(50) NOT NULL PRIMARY KEY,
  form_id INT NOT NULL,
  bill_id VARCHAR(50),
  user_id VARCHAR(50),
  cr_date DATETIME
);

-- store = 1: a store; store = 0: a warehouse.
CREATE TABLE IF NOT EXISTS sys_depot (
  id VARCHAR(50) NOT NULL PRIMARY KEY,
  name VARCHAR(100),
  store INT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS sys_styleprice (
  style_id VARCHAR(50) NOT NULL PRIMARY KEY,
  j_price DECIMAL(18,2) NOT NULL
);

CREATE TABLE IF NOT EXISTS sys_billlog (
  id INT AUTO_INCREMENT PRIMARY KEY,
  user_name VARCHAR(50),
  form_type INT,
  log_type VARCHAR(20),
  bill_id VARCHAR(50),
  bill_code VARCHAR(50),
  log_date DATETIME,
  content TEXT,
  comment VARCHAR(500)
);
